/*
 * Holds IStorageService values in a dictionary only for the object's lifetime.
 */
using System.Collections.Generic;
using Common.Services.Interfaces;

namespace Tests.Fakes
{
    public class MemoryStorage : IStorageService
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// A key never set throws KeyNotFoundException; check ContainsKey first.
        /// </summary>
        public string Get(string key) { return _values[key]; }

        public void Set(string key, string val) { _values[key] = val; }

        public void Remove(string key) { _values.Remove(key); }

        public bool ContainsKey(string key) { return _values.ContainsKey(key); }

        public void ClearAll() { _values.Clear(); }
    }
}
