/*
 * Updates the timestamp shown on a ChatListItem, in full or short form.
 */
using Common.Models;

namespace Common.Services.Interfaces
{
    public interface ITimestamp
    {
        void UpdateTimestamp(ChatListItem chatListItem, string newname = null);

        void UpdateShortTimestamp(ChatListItem chatListItem);
    }
}
