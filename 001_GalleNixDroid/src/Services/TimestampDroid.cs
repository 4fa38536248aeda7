/*
 * Fills a chat item's display timestamp with a localized status word followed by its time.
 */
using System;
using Common.Models;
using Common.Services.Interfaces;
using CommonServiceLocator;

namespace GalleNix.Droid.Services
{
    public class TimestampDroid : ITimestamp
    {
        /// <summary>
        /// Resolved once, on first use of the class, so the service locator must be set up before
        /// then.
        /// </summary>
        private static IResources resources = ServiceLocator.Current.GetInstance<IResources>();

        public void UpdateTimestamp(ChatListItem chatListItem, string newName = null)
        {
            string tmp = string.Empty;

            // Own messages show "Pending" until a ServerGuid exists, then "Sent" with the server
            // time. Other messages show "Received" with the client time.
            if (chatListItem.CreatedByMe)
            {
                if (!string.IsNullOrEmpty(chatListItem.ServerGuid))
                {
                    tmp = resources.GetString("Sent");
                    tmp = ApplyDateTime(tmp, chatListItem.ServerTimestamp);
                }
                else
                    tmp = resources.GetString("Pending");
            }
            else
            {
                tmp = resources.GetString("Received");
                tmp = ApplyDateTime(tmp, chatListItem.ClientTimestamp);
            }

            chatListItem.Timestamp = tmp;
        }

        private string ApplyDateTime(string temporary, long timeStamp)
        {
            // The stored value is read as DateTime ticks. Today's times use the culture's short
            // time, for example "Sent 14:05"; older ones use short date plus time.
            DateTime dateTime = new DateTime(timeStamp);
            if (dateTime.Date == DateTime.Today)
            {
		temporary = temporary + " " + dateTime.ToString("t");
            }
            else
            {
                temporary = temporary + " " + dateTime.ToString("g");
            }

            return temporary;
        }


        public void UpdateShortTimestamp(ChatListItem chatListItem)
        {
            // The short timestamp is always left empty.
            chatListItem.ShortTimestamp = string.Empty;
        }
    }
}
