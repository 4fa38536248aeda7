/*
 * Shows and edits the user's own profile. OnCreate loads the profile through the profile service,
 * fills the email and name fields, resolves the stored image path, then registers a one-shot
 * pre-draw listener that draws the image once the view is measured. Tapping the image opens one
 * chooser listing gallery apps plus each camera app under request code 12, and OnActivityResult
 * streams the picked image to the profile service and redraws it. Name edits go into the profile
 * view model, which is saved when the user leaves by Up or Back.
 */
using System;
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Media;
using Android.Graphics;
using com.rengwuxian.materialedittext;
using Android.Support.V7.App;
using Android.Runtime;
using CommonServiceLocator;
using System.IO;
using Android.Content;
using Android.Content.PM;
using Android.Text;
using Android.Provider;
using Android.OS;
using System.Collections.Generic;
using Java.IO;
using Squareup.Picasso;
using Android.Support.V7.Widget;
using Common.Services.Interfaces;
using Common;
using Common.Models;
using Common.ViewModel;
using GalleNix.Droid.Helpers;
using Flurry.Analytics;

namespace GalleNix.Droid
{
  [Activity(Label = "My Profile", ScreenOrientation = ScreenOrientation.Portrait, ParentActivity = typeof(ChatActivity), Theme = "@style/Theme.Norririx")]
  public class MyProfileActivity : ActivityBaseEx
  {
    /// <summary>
    /// Also read by the nested PreDrawListener, which sizes this view and loads the picture into
    /// it.
    /// </summary>
    private ImageView image;

    IProfileService _profileService;
    IFileService _fileService;

    //UI Controls//
    MaterialEditText nameTV;
    /// <summary>
    /// Only decides whether the PROFILE_NAME_CHANGED event is logged on leaving; the save runs
    /// either way.
    /// </summary>
    bool _nameChanged;
    /// <summary>
    /// Local file path of the profile image, set in OnCreate and read by the pre-draw listener.
    /// </summary>
    string path;

    public ProfileViewModel Vm
    {
      get
      {
        return App.Locator.Profile;
      }
    }

    /// <summary>
    /// The services are resolved in the constructor, so they exist before any lifecycle callback
    /// runs.
    /// </summary>
    public MyProfileActivity()
    {
      _profileService = ServiceLocator.Current.GetInstance<IProfileService>();
      _fileService = ServiceLocator.Current.GetInstance<IFileService>();
    }

    protected override async void OnCreate(Bundle bundle)
    {
      base.OnCreate(bundle);
      SetContentView(Resource.Layout.MyProfile);

      var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);

      SetSupportActionBar(toolbar);
      SupportActionBar.SetDisplayHomeAsUpEnabled(true);

      if (Build.VERSION.SdkInt >= Build.VERSION_CODES.Lollipop)
      {
        Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
      }

      _nameChanged = false;

      #region Load Main View
      //Get UI Controls
      image = FindViewById<ImageView>(Resource.Id.image_holder);

      image.Clickable = true;
      image.Click += Image_Click;

      var deleteImageButton = FindViewById<ImageButton>(Resource.Id.image_delete_button);
      deleteImageButton.Click += DeleteImageButton_Click;

      var idTV = FindViewById<TextView>(Resource.Id.id_text);
      nameTV = FindViewById<MaterialEditText>(Resource.Id.name_text);

      nameTV.AfterTextChanged += nameTVChanged;


      // OnCreate is async void, so the screen is already shown and the fields stay empty until the
      // profile arrives.
      var contact = await _profileService.GetMyProfileAsync();

      //Load UI Controls
      idTV.Text = contact.Email;

      // A null or empty name becomes an empty string.
      var name = string.IsNullOrEmpty(contact.Name) ? string.Empty : contact.Name;
      nameTV.Text = name;
      _nameChanged = false;

      path = await _fileService.GetFilePathAsync("contacts", contact.ImageName);

      // The listener is registered only after path is assigned, so OnPreDraw reads the resolved
      // path rather than an unset field.
      image.ViewTreeObserver.AddOnPreDrawListener(new PreDrawListener(this));
      #endregion
    }

    async void DeleteImageButton_Click(object sender, System.EventArgs e)
    {
      // A null stream is passed to the save call, and the view switches to the default avatar
      // drawable.
      await _profileService.SaveNewProfileImageAsync(null);

      Picasso.With(this).Load(Resource.Drawable.Avatar).Fit().CenterCrop().Error(Resource.Drawable.Avatar).Into(image);
    }

    /// <summary>
    /// Setting nameTV.Text in OnCreate or OnRestoreInstanceState also fires this handler. OnCreate
    /// clears the mark again after loading the name.
    /// </summary>
    void nameTVChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
    {
      Vm.Name = nameTV.Text;
      _nameChanged = true;
    }

    void Image_Click(object sender, EventArgs e)
    {
      openImageIntent();
    }

    protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
    {
      // 12 is the request code openImageIntent uses, so results for any other request are ignored.
      if (resultCode == Result.Ok && requestCode == 12)
      {
        // A camera app's answer has no URI, so there is no stream to open.
        if (data != null && data.Data != null)
        {
          var uri = data.Data;
          using (var stream = ContentResolver.OpenInputStream(uri))
          {
            // The save returns the stored file's path, which Picasso loads, fits and center-crops
            // into the view. The input stream is closed when the using block ends.
            var path = await _profileService.SaveNewProfileImageAsync(stream);

            var file = new Java.IO.File(path);

            Picasso.With(this).Load(file).Fit().CenterCrop().Error(Resource.Drawable.Avatar).Into(image);

            FlurryAgent.LogEvent("PROFILE_PHOTO_CHANGED");
          }
        }
      }
    }

    void openImageIntent()
    {
      // Each camera activity gets an explicit copy of the capture intent, added as an extra
      // initial intent. This makes the gallery chooser list cameras next to apps that return an
      // image; two camera apps give two extra entries.
      var intents = new List<IParcelable>();
      var cameraIntent = new Intent(MediaStore.ActionImageCapture);

      foreach (var res in PackageManager.QueryIntentActivities(cameraIntent, 0))
      {
        var packageName = res.ActivityInfo.PackageName;

        var intent = new Intent(cameraIntent);
        intent.SetComponent(new ComponentName(res.ActivityInfo.PackageName, res.ActivityInfo.Name));
        intent.SetPackage(packageName);

        intents.Add(intent);
      }

      var galleryIntent = new Intent();
      galleryIntent.SetType("image/*");
      galleryIntent.SetAction(Intent.ActionGetContent);

      var chooserIntent = Intent.CreateChooser(galleryIntent, "Select Source");
      chooserIntent.PutExtra(Intent.ExtraInitialIntents, intents.ToArray());

      StartActivityForResult(chooserIntent, 12);
    }

    public override bool OnOptionsItemSelected(IMenuItem item)
    {
      // Up starts the save without awaiting it and lets the base class navigate to the parent
      // ChatActivity straight away, whereas Back waits for the save.
      if (item.ItemId == Android.Resource.Id.Home)
      {
        //analytics:
        if (_nameChanged)
        {
          FlurryAgent.LogEvent("PROFILE_NAME_CHANGED");
        }

        //don't wait for it to finish:
        Vm.SaveAsync();
      }

      return base.OnOptionsItemSelected(item);
    }

    protected override void OnSaveInstanceState(Android.OS.Bundle outState)
    {
      // Keeps the typed name across recreation under the "name" key.
      outState.PutString("name", nameTV.Text);
      base.OnSaveInstanceState(outState);
    }

    protected override void OnRestoreInstanceState(Bundle savedInstanceState)
    {
      nameTV.Text = savedInstanceState.GetString("name");
      base.OnRestoreInstanceState(savedInstanceState);
    }

    public override async void OnBackPressed()
    {
      // Back is ignored while the view model reports work in progress; otherwise the save is
      // awaited before the activity closes.
      if (Vm.WorkingOnIt)
      {
        return;
      }

      //analytics:
      if (_nameChanged)
      {
        FlurryAgent.LogEvent("PROFILE_NAME_CHANGED");
      }

      await Vm.SaveAsync();

      base.OnBackPressed();
    }

    private class PreDrawListener : Java.Lang.Object, ViewTreeObserver.IOnPreDrawListener
    {
      MyProfileActivity parent;

      public PreDrawListener(MyProfileActivity parent)
      {
        this.parent = parent;
      }

      public bool OnPreDraw()
      {
        // Removing itself first makes this run only once, on the first draw after layout.
        parent.image.ViewTreeObserver.RemoveOnPreDrawListener(this);

        var imageViewSize = parent.image.MeasuredWidth;
        // The height is set to the measured width to make the view square. A width of 600 px gives
        // a 600 by 600 box, and the picture is resized and center-cropped to it, falling back to
        // the info drawable if loading fails.
        parent.image.LayoutParameters.Height = imageViewSize;

        var file = new Java.IO.File(parent.path);

        Picasso.With(parent.image.Context).Load(file).Resize(imageViewSize, imageViewSize).CenterCrop().Error(Resource.Drawable.Info).Into(parent.image);

        // Returning true lets the current draw pass go ahead.
        return true;
      }
    }

  }
}
