/*
 * Kinds of chat info, reusing MessageType's numbers so values compare directly.
 */
namespace Common.Models
{
    public enum ChatInfoType
    {
        Image_Queue = (int)MessageType.Picture,
        Smiley = (int)MessageType.GIF
    }
}
