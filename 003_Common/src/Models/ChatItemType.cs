namespace Common.Models
{
    /// <summary>
    /// Constants, because ChatItem.ChatItemType and ChatListItem.ChatItemType are ints.
    /// </summary>
    public static class ChatItemType
    {
        public const int Text = (int)MessageType.Text;
        public const int TextMessage = (int)MessageType.Text;
        public const int Image = (int)MessageType.Picture;
    }
}
