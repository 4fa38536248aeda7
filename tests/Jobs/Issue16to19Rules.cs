/*
 * Tests two app services. FileService runs on a temporary folder: a shorter write over a longer
 * file must leave only the new bytes. HubService runs against the shared test server: StopHub
 * before any start must not stop a later reconnect after an unrequested close. Dispose restores
 * PCLStorage's file system and deletes the folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GalleNix.Droid.Services;
using GalleNix.Services;
using Microsoft.AspNet.SignalR.Client;
using Tests.Server;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>Issues 16 to 19's rules: the app's FileService on a temporary folder, HubService against the chat-server replacement.</summary>
    public class Issue16to19Rules : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("files").FullName;
        readonly PCLStorage.IFileSystem previous = PCLStorage.FileSystem.Current;

        public void Dispose()
        {
            PCLStorage.FileSystem.Current = previous;
            Directory.Delete(dir, true);
        }

        [Fact]
        public async Task FileService_ShorterBytesOverALongerFile_ReadBackAlone()
        {
            PCLStorage.FileSystem.Current = new PCLStorage.FileSystem(dir);
            var files = new FileService(new ThumbnailCreator());
            // Six bytes are written first, then two more under the same name.
            Assert.True(await files.WriteByteArrayAsync(new byte[] { 1, 2, 3, 4, 5, 6 }, "contacts", "picture"));
            Assert.True(await files.WriteByteArrayAsync(new byte[] { 7, 8 }, "contacts", "picture"));
            // Reading back returns exactly the two new bytes, with no tail left from the longer
            // file.
            Assert.Equal(new byte[] { 7, 8 }, await files.GetBytesAsync("contacts", "picture"));
        }

        [Fact]
        public async Task Hub_StopWhileNotStarted_LaterUnaskedCloseStillReconnects()
        {
            var tokens = new MemoryTokenStorage();
            // The hub and the sign-up share one token storage, so the hub uses the new account's
            // token.
            var hub = new HubService(tokens, await TestServer.SignUpAsync(TestServer.NewEmail(), tokens));
            var connected = 0;
            hub.HubConnected += () => Interlocked.Increment(ref connected);
            // StopHub is called before the connection was ever started.
            hub.StopHub();
            await hub.InitializeHubConnection();
            // Waits up to about five seconds for the first connection.
            for (var i = 0; i < 50 && connected < 1; i++) await Task.Delay(100);
            // The connection ends without StopHub, as when the server drops it.
            ((HubConnection)typeof(HubService).GetField("_hubConnection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hub)).Stop();
            // Waits up to about ten seconds for the reconnect to raise HubConnected again.
            for (var i = 0; i < 100 && connected < 2; i++) await Task.Delay(100);
            hub.StopHub();
            // StopHub comes before the count, so exactly two connections are expected.
            Assert.Equal(2, connected);
        }
    }
}
