/*
 * Runs ProfileService with the app's FileService and ThumbnailCreator, and a real SQLite database,
 * all inside one temporary folder. NewProfile points PCLStorage's current file system at that
 * folder, signs in an account through in-memory storage, initializes the database and prepares the
 * profile before returning the service. Dispose restores the file system and deletes the folder.
 * One test checks that a picked picture is stored as a thumbnail and that passing null resets it;
 * the other loads the profile from a fake server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Common;
using Common.Services;
using Common.Services.Interfaces;
using GalleNix.Droid.Services;
using SkiaSharp;
using Tests.Fakes;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>ProfileService with the app's FileService and ThumbnailCreator on a temporary folder and a real SQLite file.</summary>
    public class Issue11ProfileServiceTests : IDisposable
    {
        private readonly TestDatabase _root = new TestDatabase();
        /// <summary>
        /// Captured before any test replaces it, so Dispose can put it back.
        /// </summary>
        private readonly PCLStorage.IFileSystem _previous = PCLStorage.FileSystem.Current;

        private async Task<ProfileService> NewProfile(ICommunicationService server = null)
        {
            // Points file access at the temporary folder, so pictures land under DatabaseRoot in
            // "contacts", where the tests look for them.
            PCLStorage.FileSystem.Current = new PCLStorage.FileSystem(_root.DatabaseRoot);
            var storage = new MemoryStorage();
            storage.Set("username", "anna@example.com");
            var accounts = new AccountService(server, storage);
            var db = _root.Open(accounts);
            await db.InitializeDb();
            var service = new ProfileService(new FileService(new ThumbnailCreator()), accounts, server, db);
            await service.PrepareProfileAsync();
            return service;
        }

        public void Dispose()
        {
            PCLStorage.FileSystem.Current = _previous;
            Directory.Delete(_root.DatabaseRoot, true);
        }

        [Fact]
        public async Task PickedImageIsStoredAsThumbnailAndDeleteResetsIt()
        {
            var service = await NewProfile();
            // The picture file the prepared profile had before any image was picked.
            var empty = Path.Combine(_root.DatabaseRoot, "contacts", (await service.GetMyProfileAsync()).ImageName);
            var path = await service.SaveNewProfileImageAsync(new MemoryStream(Issue11Tests.Png(400, 300)));
            var profile = await service.GetMyProfileAsync();
            Assert.Equal(Path.GetFileName(path), profile.ImageName);
            // A local change leaves the client stamp ahead of the server stamp.
            Assert.True(profile.ClientTimeStamp > profile.ServerTimeStamp);
            Assert.False(File.Exists(empty));
            // A 400×300 picture is scaled to 180×135, which keeps its 4:3 ratio.
            using (var thumbnail = SKBitmap.Decode(path)) Assert.Equal((180, 135), (thumbnail.Width, thumbnail.Height));

            // A null stream returns null, sets the name back to "DefaultImage" and deletes the
            // stored thumbnail.
            Assert.Null(await service.SaveNewProfileImageAsync(null));
            Assert.Equal("DefaultImage", (await service.GetMyProfileAsync()).ImageName);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public async Task ReloadTakesNameStampAndPictureFromTheServer()
        {
            var picture = Issue11Tests.Png(180, 135);
            var server = Fake<ICommunicationService>.Of(new Dictionary<string, Func<object[], object>>
            {
                { "ReadProfilesAsync", args => Task.FromResult(new CommunicationListMessage<ProfileModel> { Success = true, Item = new List<ProfileModel>
                    { new ProfileModel { Email = "anna@example.com", Name = "Anna", ServerTimestamp = 42, Thumbnail = picture } } }) }
            });
            var profile = await (await NewProfile(server)).LoadMyProfileAsync();
            // The server's stamp 42 is copied into both stamps, along with the server's name.
            Assert.Equal(("Anna", 42L, 42L), (profile.Name, profile.ServerTimeStamp, profile.ClientTimeStamp));
            // The server's thumbnail bytes are written unchanged into the contacts folder.
            Assert.Equal(picture, File.ReadAllBytes(Path.Combine(_root.DatabaseRoot, "contacts", profile.ImageName)));
        }
    }
}
