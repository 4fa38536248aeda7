/*
 * Persists an OAuth token, which is stored as a string and loaded back as an OAuthToken.
 */
using Common.Model;

namespace Common.Services.Interfaces
{
    public interface ITokenStorage
    {
        bool IsTokenPresent { get; }

        OAuthToken LoadToken();

        void StoreToken(string token);

        void DeleteToken();
    }
}
