/*
 * Builds display labels for chat list items: a status or sender prefix followed by a time taken
 * from tick counts. The time alone is shown for items from today, and the full date and time for
 * older ones.
 */
using System;
using Common.Models;
using Common.Services.Interfaces;
using CommonServiceLocator;

namespace Common.Services
{
    public class TimestampBasic : ITimestamp
    {
        /// <summary>
        /// Because this field is static, it is resolved once, when the type is first used, so the
        /// service locator must already be configured by then.
        /// </summary>
        private static IResources resources = ServiceLocator.Current.GetInstance<IResources>();
        /// <summary>
        /// For your own messages, the label is "Sent" plus the server time once ServerGuid is set,
        /// and otherwise "Pending" with no time. For other messages, it is newName if one is given,
        /// else the sender name or "Received" when the name is blank, plus the client time.
        /// </summary>
        public void UpdateTimestamp(ChatListItem chatListItem, string newName = null)
        {
            var temporary = string.Empty;
            if (chatListItem.CreatedByMe)
            {
                if (!string.IsNullOrEmpty(chatListItem.ServerGuid))
                {
                    temporary = resources.GetString("Sent");
                    temporary = ApplyDateTime(temporary, chatListItem.ServerTimestamp);
                }
                else
                {
                    temporary = resources.GetString("Pending");
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(newName))
                {
                    temporary = ApplyDateTime(newName, chatListItem.ClientTimestamp);
                }
                else
                {
                    temporary = string.IsNullOrWhiteSpace(chatListItem.SenderName) ? resources.GetString("Received") : chatListItem.SenderName;
                    temporary = ApplyDateTime(temporary, chatListItem.ClientTimestamp);
                }
            }
            chatListItem.Timestamp = temporary;
        }

        private string ApplyDateTime(string temporary, long timeStamp)
        {
            // Timestamps are DateTime ticks. "T" gives the long time only, for example 2:05:00 PM
            // under en-US, and "G" gives the short date plus long time, both in the current
            // culture.
            var dateTime = new DateTime(timeStamp);
            if(dateTime.Date == DateTime.Today)
            {
                temporary = temporary + " " + dateTime.ToString("T");
            }
            else
            {
                temporary = temporary + " " + dateTime.ToString("G");
            }
            return temporary;
        }

        /// <summary>
        /// Uses the same today-or-older rule as ApplyDateTime, but adds no prefix and always uses
        /// the client timestamp.
        /// </summary>
        public void UpdateShortTimestamp(ChatListItem chatListItem)
        {
            var dateTime = new DateTime(chatListItem.ClientTimestamp);

            if (dateTime.Date == DateTime.Today)
            {
                chatListItem.ShortTimestamp = dateTime.ToString("T");
            }
            else
            {
                chatListItem.ShortTimestamp = dateTime.ToString("G");
            }
        }
    }
}
