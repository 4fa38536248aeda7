/*
 * Serves images on Android from three sources. Gallery paths come from the media store, newest
 * first. Sticker-like pictures come from the app's asset subfolders. Incoming image streams are
 * saved into a public pictures subfolder. The save reads the EXIF rotation when the stream is a
 * file and detects the real image type from the stream header, which also sets the saved file's
 * extension. It then copies the bytes and registers the file with the media store with the current
 * time as date taken, so a later GetImagesAsync lists it first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common.Models;
using Common.Services.Interfaces;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Provider;
using Android.Net;
using Android.Webkit;
using Android.OS;
using Java.Lang;
using Android.Database;
using Java.Util;
using Path = System.IO.Path;

namespace GalleNix.Droid.Services
{
    public class AndroidImageLoader : IImageProvider
    {
        public Task<ObservableCollection<Picture>> GetImagesAsync(int maxCount, CancellationToken cancellationToken = default(CancellationToken))
        {
            // All columns, with no filter, sorted by date taken with the newest first.
            var loader = new CursorLoader(Android.App.Application.Context, MediaStore.Images.Media.ExternalContentUri, null, null, null, "datetaken DESC");

            // LoadInBackground runs on the calling thread, so the task returned below has already
            // completed.
            using (var cursor = loader.LoadInBackground() as ICursor)
            {

                if (cursor.MoveToFirst())
                {
                    var pictures = new ObservableCollection<Picture>();
                    // The projection is all columns, in no fixed order, so the path column is
                    // looked up by name.
                    var dataColumn = cursor.GetColumnIndex(MediaStore.Images.Media.InterfaceConsts.Data);
                    var pictureFirst = cursor.GetString(dataColumn);
                    pictures.Add(new Picture(pictureFirst));
                    // Stops at cursor position maxCount, so at most maxCount pictures are returned
                    // (the first one always).
                    while (cursor.MoveToNext() && cursor.Position < maxCount)
                    {
                        // For example, with maxCount 3 the pictures at positions 0, 1 and 2 are
                        // added, and the loop stops when the cursor reaches position 3.
                        pictures.Add(new Picture(cursor.GetString(dataColumn)));
                    }

                    return Task.FromResult(pictures);
                }
                else
                {
                    // Callers get null rather than an empty collection when the media store has no
                    // images.
                    return Task.FromResult<ObservableCollection<Picture>>(null);
                }
            }
        }

        public Task<ObservableCollection<Picture>> GetUpdateAsync(ObservableCollection<Picture> currentCollection, int maxCount, CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Lists every file in each named asset subfolder, in the order the subfolders are given.
        /// </summary>
        public Task<ObservableCollection<Picture>> GetSmileysImages(List<string> smileySubfolders, int maxCount)
        {
            ObservableCollection<Picture> pictures = new ObservableCollection<Picture>();
            foreach (string s in smileySubfolders)
            {
                foreach (string fileName in Android.App.Application.Context.Assets.List(s))
                {
                    Picture pic = new Picture(string.Format("file:///android_asset/{0}/{1}", s, fileName), s == "Free" ? false : true, s);
                    pictures.Add(pic);
                }
            }
            return Task.FromResult(pictures);
        }

        public async Task SaveImageOnDeviceFolder(Stream streamfile, string imageName)
        {
            float degrees = 0;
            try
            {
                // ExifInterface needs a file path, so the rotation is read only when the source is
                // a FileStream; any other stream, or any failure, leaves degrees at 0.
                FileStream sourceFileStream = streamfile as FileStream;
                if (sourceFileStream != null)
                {
                    var ei = new Android.Media.ExifInterface(sourceFileStream.Name);
                    var orientation = ei.GetAttributeInt(Android.Media.ExifInterface.TagOrientation, 0);

                    // EXIF orientation 3 means rotated 180°, 6 means 90°, and 8 means 270°; every
                    // other value is treated as no rotation.
                    switch (orientation)
                    {
                        case 3:
                            degrees = 180;
                            break;
                        case 6:
                            degrees = 90;
                            break;
                        case 8:
                            degrees = 270;
                            break;
                        default:
                            degrees = 0;
                            break;
                    }
                }
            }
            catch (System.Exception)
            {
            }
            

            // With InJustDecodeBounds set, only the header is read: no bitmap is built, but
            // OutMimeType is filled in.
            var bmpOptions = new BitmapFactory.Options();
            bmpOptions.InJustDecodeBounds = true;
            var bitmap = await BitmapFactory.DecodeStreamAsync(streamfile, null, bmpOptions);
            var mimeType = bmpOptions.OutMimeType;
            var mimeTypeMapComponent = MimeTypeMap.Singleton;
            string extension = mimeTypeMapComponent.GetExtensionFromMimeType(mimeType);
            // For example, an "image/jpeg" header usually gives "jpg", so "photo.png" becomes
            // "photo.jpg".
            imageName = Path.ChangeExtension(imageName, extension);

            // The folder is created first because the FileStream below does not create missing
            // folders.
            var directory = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures);
            var myDir = new Java.IO.File(directory.ToString(), "/zennevo/");
            if (!myDir.Exists())
            {
                myDir.Mkdirs();
            }

            // This is the same folder that myDir checks above.
            string filePath = Path.Combine(directory.AbsolutePath, "zennevo", imageName);
            // Create truncates an existing file of the same name, so no stale trailing bytes stay.
            var filestr = new FileStream(filePath, FileMode.Create);
            try
            {
                // Rewinds the stream because the header decode has already read from it.
                streamfile.Seek(0, System.IO.SeekOrigin.Begin);
                await streamfile.CopyToAsync(filestr);
                filestr.Flush();
            }
            finally
            {
                // Both streams are closed even when the copy fails.
                filestr.Close();
                streamfile.Close();
            }


            // Set variables to storage image on device folder
            var contentValues = new ContentValues();
            contentValues.Put(MediaStore.Images.Media.InterfaceConsts.Data, filePath);
            contentValues.Put(MediaStore.Images.Media.InterfaceConsts.DateTaken, Java.Lang.JavaSystem.CurrentTimeMillis());
            // Recorded with the real type found above.
            contentValues.Put(MediaStore.Images.Media.InterfaceConsts.MimeType, mimeType);
            contentValues.Put(MediaStore.Images.Media.InterfaceConsts.Orientation, degrees);


            // Registers the file with the media store, so it shows up in gallery queries such as
            // GetImagesAsync.
            Android.App.Application.Context.ContentResolver.Insert(MediaStore.Images.Media.ExternalContentUri, contentValues);
        }
    }
}
