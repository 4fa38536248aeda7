/*
 * Checks three client services against an in-memory key-value store built by Prefs: token parsing
 * and removal in TokenStorage, on-by-default flags in SettingsService, and NotificationService
 * registering again after the server answers Gone. xUnit builds a new instance for each test, so
 * each test gets a fresh _values dictionary and stored keys never carry over. The notification
 * test also fakes ICommunicationService and records every registration id it is asked to update.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Common;
using Common.Services;
using Common.Services.Interfaces;
using GalleNix.Droid;
using GalleNix.Droid.Services;
using Tests.Fakes;
using Xunit;

namespace Tests.Rules
{
    /// <summary>Issue 8's rules: TokenStorage, SettingsService defaults, NotificationService's retry after 410 Gone.</summary>
    public class Issue8Rules
    {
        /// <summary>
        /// Backing map for every storage fake this instance creates, so several Prefs calls in one
        /// test see each other's writes.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>Storage as SharedPreferences answers it: a missing key reads as "".</summary>
        private IStorageService Prefs()
        {
            // Handlers are keyed by member name and receive the call's arguments as an array: a[0]
            // is the key, and for Set a[1] is the value.
            return Fake<IStorageService>.Of(new Dictionary<string, Func<object[], object>>
            {
                ["Get"] = a => _values.TryGetValue((string)a[0], out var v) ? v : "",
                ["Set"] = a => _values[(string)a[0]] = (string)a[1],
                ["Remove"] = a => _values.Remove((string)a[0]),
                ["ContainsKey"] = a => _values.ContainsKey((string)a[0]),
            });
        }

        [Fact]
        public void TokenStorage_LoadsTheStoredToken()
        {
            var tokens = new TokenStorage(Prefs());
            // The stored JSON carries access, type and refresh fields, and LoadToken must return
            // the first and last as parsed properties.
            tokens.StoreToken("{\"access_token\":\"a1\",\"token_type\":\"bearer\",\"refresh_token\":\"r1\"}");
            var token = tokens.LoadToken();
            Assert.Equal("a1", token.access_token);
            Assert.Equal("r1", token.refresh_token);
        }

        /// <summary>
        /// An empty string is what a missing key reads as; like malformed JSON, it must make
        /// LoadToken return null and leave no token present.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{not json")]
        public void TokenStorage_RemovesABadToken(string bad)
        {
            var tokens = new TokenStorage(Prefs());
            tokens.StoreToken(bad);
            Assert.Null(tokens.LoadToken());
            Assert.False(tokens.IsTokenPresent);
        }

        [Fact]
        public void SettingsService_DefaultsOn_UntilSetOff()
        {
            // A fresh store has no keys, so both getters read the empty string; the test requires
            // that this counts as on and that an explicit false stays.
            var settings = new SettingsService(Prefs());
            Assert.True(settings.GetPictureSavingSetting());
            Assert.True(settings.GetRevolveSetting());
            settings.SetPictureSavingSetting(false);
            settings.SetRevolveSetting(false);
            Assert.False(settings.GetPictureSavingSetting());
            Assert.False(settings.GetRevolveSetting());
        }

        [Fact]
        public async Task NotificationService_GoneDropsTheStoredIdAndRetriesOnceWithANewOne()
        {
            var updated = new List<string>();
            // The fake server hands out "new-id" on request and answers Gone only for "old-id" and
            // Accepted otherwise, so the flow must update with the stored id, fetch a new one, and
            // update once more.
            var server = Fake<ICommunicationService>.Of(new Dictionary<string, Func<object[], object>>
            {
                ["GetNotificationsRegistrationIdAsync"] = a => Task.FromResult("new-id"),
                ["UpdateNotificationsRegistrationAsync"] = a =>
                {
                    updated.Add((string)a[0]);
                    return Task.FromResult((string)a[0] == "old-id" ? HttpStatusCode.Gone : HttpStatusCode.Accepted);
                },
            });
            var storage = Prefs();
            // Seeding the stored id makes the first update go out with "old-id".
            storage.Set("HubRegistrationId", "old-id");
            Assert.True(await new NotificationService(server, storage).RegisterAsync(new DeviceRegistration { Platform = "gcm", Handle = "h" }, "anna@example.com", "h"));
            // Exactly two updates in this order shows a single retry, and the stored id must now
            // be the new one.
            Assert.Equal(new[] { "old-id", "new-id" }, updated);
            Assert.Equal("new-id", storage.Get("HubRegistrationId"));
        }
    }
}
