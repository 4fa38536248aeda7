/*
 * Keeps the serialized OAuth token under one preferences key and reads it back as an OAuthToken.
 * StoreToken saves the text unchanged. LoadToken deserializes it and deletes the key when the
 * value is empty or unreadable, so a bad token is reported as absent afterwards.
 */
using System;
using Common.Model;
using Common.Services.Interfaces;
using Newtonsoft.Json;

namespace GalleNix.Droid.Services
{
    public class TokenStorage : ITokenStorage
    {
        const string TOKEN_KEY = "token_data";
        private readonly IStorageService _storageService;


        public TokenStorage(IStorageService storageService)
        {
            _storageService = storageService;
        }

        public void StoreToken(string token)
        {
            _storageService.Set(TOKEN_KEY, token);
        }
        /// <summary>
        /// True for any stored value under the key, even one that LoadToken would reject and
        /// delete.
        /// </summary>
        public bool IsTokenPresent { get { return _storageService.ContainsKey(TOKEN_KEY); } }
        public OAuthToken LoadToken()
        {
            if (!_storageService.ContainsKey(TOKEN_KEY))
                return null;

            string tokenData = _storageService.Get(TOKEN_KEY);
            OAuthToken token;

            // An empty value is handled like unreadable JSON.
            if (!string.IsNullOrEmpty(tokenData))
            {
                try
                {
                    token = JsonConvert.DeserializeObject<OAuthToken>(tokenData);
                }
                catch (Exception)
                {
                    _storageService.Remove(TOKEN_KEY);
                    return null;
                }
            }
            else
            {
                _storageService.Remove(TOKEN_KEY);
                return null;
            }

            return token;
        }

        public void DeleteToken()
        {
            _storageService.Remove(TOKEN_KEY);
        }
    }
}
