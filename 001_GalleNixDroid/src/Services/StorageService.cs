/*
 * Stores string key-value pairs in the app's default SharedPreferences and commits every change at
 * once. The preferences and editor are static and are reassigned by each constructor, so all
 * instances share them, while each instance has its own lock object.
 */
using System;
using Common.Services.Interfaces;
using Android.App;
using Android.Content;
using Android.Preferences;
using Android.Runtime;

namespace GalleNix.Droid.Services
{
    public class StorageService : IStorageService
    {
        private static ISharedPreferences SharedPreferences { get; set; }

        private static ISharedPreferencesEditor SharedPreferencesEditor { get; set; }

        private readonly object locker = new object();

        public StorageService()
        {
            SharedPreferences = PreferenceManager.GetDefaultSharedPreferences(Application.Context);
            SharedPreferencesEditor = SharedPreferences.Edit();
        }

        public string Get(string key)
        {
            lock (locker)
            {
                // A missing key reads as an empty string; ContainsKey tells an absent key from an
                // empty value.
                return SharedPreferences.GetString(key, string.Empty);
            }
        }

        public void Set(string key, string val)
        {
            lock (locker)
            {
                SharedPreferencesEditor.PutString(key, val);
                // Commit writes synchronously before Set returns.
                SharedPreferencesEditor.Commit();
            }
        }

        public void Remove(string key)
        {
            lock (locker)
            {
                SharedPreferencesEditor.Remove(key);
                SharedPreferencesEditor.Commit();
            }
        }

        public bool ContainsKey(string key)
        {
            lock (locker)
            {
                return SharedPreferences.Contains(key);
            }
        }

        public void ClearAll()
        {
            lock (locker)
            {
                // Removes every key in the default preferences, not only the keys written through
                // this class.
                SharedPreferencesEditor.Clear();
                SharedPreferencesEditor.Commit();
            }
        }
    }
}
