namespace Common.Models
{
    /// <summary>
    /// The item kind as the int on the wire; ChatItemType and ChatInfoType use the same values.
    /// </summary>
    public enum MessageType
    {
        Text = 0,
        Picture = 1,
        GIF = 2
    }
}
