/*
 * Defines plain data shapes for chat items: one sent to a receiver, one received with sender and
 * server time, and an empty model for deletion.
 */
using System;

namespace Common
{
    public class SendChatItemModel
    {
        public string Guid { get; set; }
        public string ReceiverEmail { get; set; }
        public int ItemType { get; set; }
        public string Message { get; set; }
        public byte[] Thumbnail { get; set; }
    }

    public class ReceivedChatItemModel
    {
        public string Guid { get; set; }
        public string SenderEmail { get; set; }
        public string ReceiverMail { get; set; }
        public int ItemType { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Only the received model has a timestamp, so this time comes from the server rather than
        /// the sender.
        /// </summary>
        public long ServerTimestamp { get; set; }
        public byte[] Thumbnail { get; set; }
    }

    public class DeleteChatItemsModel
    {
    }
}
