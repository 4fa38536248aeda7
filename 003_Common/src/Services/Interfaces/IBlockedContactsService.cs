/*
 * Lists, blocks and unblocks contacts by e-mail; ChatViewModel removes a contact only when
 * blocking returns true.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Models;

namespace Common.Services.Interfaces
{
    public interface IBlockedContactsService
    {
        Task<IList<ContactListItem>> GetBlockedContactsAsync();

        Task<bool> BlockContactAsync(string email);

        Task<bool> UnblockContactAsync(string email);
    }
}
