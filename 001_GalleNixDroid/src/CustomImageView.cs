using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Support.V4.App;
using Android.Graphics;
using Squareup.Picasso;
using Android.Support.V4.View;
using Android.Graphics.Drawables;
namespace GalleNix.Droid
{
	/// <summary>
	/// Scales its width to keep the drawable's aspect ratio at the given height.
	/// </summary>
	public class CustomImageView : ImageView
	{
		public CustomImageView(Context context)
			: base(context)
		{ }

		public CustomImageView(Context context, IAttributeSet attrs)
			: base(context, attrs)
		{ }

		public CustomImageView(Context context, IAttributeSet attrs, int defStyle)
			: base(context, attrs, defStyle)
		{ }

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			var drawable = this.Drawable;
			
			if (drawable != null)
			{
				var height = View.MeasureSpec.GetSize(heightMeasureSpec);
				// E.g. height 200 with a 300×150 drawable gives width 400, rounded up. A drawable
				// with zero intrinsic height gives a non-finite ratio.
				var width = (int)System.Math.Ceiling((float)height * drawable.IntrinsicWidth / drawable.IntrinsicHeight);
				SetMeasuredDimension(width, height);
			}
			else
			{
				base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
			}
		}

	}
}
