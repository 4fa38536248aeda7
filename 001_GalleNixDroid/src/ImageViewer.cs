/*
 * Shows one image scaled to fit inside the screen, with a toolbar whose up button leads to
 * ChatActivity. The path comes from the "image_path" extra. Asset URLs are passed to Picasso as
 * strings, and any other value is opened as a file with a placeholder.
 */
using Android.App;
using Android.OS;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Squareup.Picasso;
using static Android.Views.View;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Content;
using System;
using Java.Util.Concurrent;
using Android.Graphics;

using File = Java.IO.File;

namespace GalleNix.Droid
{
    [Activity(Label = "Image", ParentActivity = typeof(ChatActivity), Theme = "@style/Theme.Norririx")]
    public class ImageViewer : Helpers.ActivityBaseEx
    {
       
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.ImageViewer);
            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            this.SetSupportActionBar(toolbar);
            this.SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            // DrawsSystemBarBackgrounds exists only from Lollipop (API 21), so older versions skip
            // the flag.
            if (Android.OS.Build.VERSION.SdkInt >= Build.VERSION_CODES.Lollipop)
            {
                this.Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            }

            ImageView image = (ImageView)FindViewById(Resource.Id.imgView);
            string path = Intent.Extras.GetString("image_path");
            // Asset URLs are loaded as given; Fit with CenterInside scales the image into the view
            // without cropping it.
            if (path.Contains("file:///android_asset/"))
            {
                Picasso.With(image.Context).Load(path).Fit().CenterInside().Into(image);
            }
            else
            {
                var file = new File(path);
                // Non-asset paths are wrapped in a File so Picasso reads them from storage,
                // showing the placeholder until decoding finishes.
                Picasso.With(image.Context).Load(file).Fit().CenterInside().Placeholder(Resource.Drawable.ic_autorenew_black_24dp).Into(image);
            }
            
        }

    }
}
