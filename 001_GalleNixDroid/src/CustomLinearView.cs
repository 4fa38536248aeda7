/*
 * A LinearLayout that, when its child with id imageview holds a drawable, sizes its width to that
 * drawable's aspect ratio at the given height, and otherwise measures as a normal LinearLayout.
 */
using System;
using Android.Content;
using Android.Widget;
using Android.Util;
using Android.Views;
using Android.Graphics.Drawables;

namespace GalleNix.Droid
{
	/**
	 * Hacky preview width.
	 */
	public class CustomLinearView : LinearLayout
	{
		public CustomLinearView (Context context) : base(context) 
		{
		}

		public CustomLinearView(Context context, IAttributeSet attrs) : base(context, attrs) 
		{
		}

		public CustomLinearView (Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) 
		{
		}

		protected override void OnMeasure (int widthMeasureSpec, int heightMeasureSpec)
		{
			var imageView = FindViewById<ImageView>(Resource.Id.imageview);
			if (imageView != null) 
			{
				Drawable d = imageView.Drawable;
				if (d != null) 
				{
					int height = MeasureSpec.GetSize (heightMeasureSpec);
					// Width scales with height by the drawable's intrinsic ratio, rounded up; e.g.
					// height 300 with a 400x200 drawable gives 600.
					int width = (int) Math.Ceiling((float) height * d.IntrinsicWidth / d.IntrinsicHeight);
					SetMeasuredDimension(width, height);

					// Children are measured with width capped at the computed value;
					// base.OnMeasure sets the measured size again from this capped spec.
					int newMeasureSpec = MeasureSpec.MakeMeasureSpec (width, MeasureSpecMode.AtMost);
					base.OnMeasure(newMeasureSpec, heightMeasureSpec);

					return;
				}
			}

			base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
		}
	}
}
