/*
 * Draws borders on chosen sides of a frame layout by making a BorderDrawable its background and
 * placing any other background inside that drawable. The attribute constructor reads four width
 * and colour pairs, sets up the drawable one side at a time, then installs it. Later
 * SetBackgroundDrawable calls with any other drawable go into the border drawable instead of
 * replacing it.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using System;


namespace GalleNix.Droid
{


	public class BorderFrameLayout : FrameLayout
	{
	

		BorderDrawable borderDrawable;

		public BorderFrameLayout(Context context)
				: base(context)
		{
		}

		public BorderFrameLayout(Context context, IAttributeSet attrs)
				: base(context, attrs)
		{


			// Both this constructor and the override below create the drawable lazily, because the
			// base constructor may pass a background through the override before this body runs.
			if (borderDrawable == null)
			{
				borderDrawable = new BorderDrawable();
			}

			if (attrs != null)
			{
				var a = Resources.ObtainAttributes(attrs, Resource.Styleable.BorderFrameLayout);

				// The dimension is in pixels and is truncated, so 2.7px gives 2. A missing
				// attribute or a width under 1px leaves that side without a border.
				var borderWidth = (int)a.GetDimension(Resource.Styleable.BorderFrameLayout_borderLeftWidth, 0);
				if (borderWidth != 0)
				{
					// The colour defaults to black when only a width is given.
					var borderColor = a.GetColor(Resource.Styleable.BorderFrameLayout_borderLeftColor, (int)Color.Black);
					borderDrawable.setLeftBorder(borderWidth, borderColor);
				}
				borderWidth = (int)a.GetDimension(Resource.Styleable.BorderFrameLayout_borderTopWidth, 0);
				if (borderWidth != 0)
				{
					var borderColor = a.GetColor(Resource.Styleable.BorderFrameLayout_borderTopColor, (int)Color.Black);
					borderDrawable.setTopBorder(borderWidth, borderColor);
				}
				borderWidth = (int)a.GetDimension(Resource.Styleable.BorderFrameLayout_borderRightWidth, 0);
				if (borderWidth != 0)
				{
					var borderColor = a.GetColor(Resource.Styleable.BorderFrameLayout_borderRightColor, (int)Color.Black);
					borderDrawable.setRightBorder(borderWidth, borderColor);
				}
				borderWidth = (int)a.GetDimension(Resource.Styleable.BorderFrameLayout_borderBottomWidth, 0);
				if (borderWidth != 0)
				{
					var borderColor = a.GetColor(Resource.Styleable.BorderFrameLayout_borderBottomColor, (int)Color.Black);
					borderDrawable.setBottomBorder(borderWidth, borderColor);
				}
				// Releases the typed array, so no attribute may be read after this.
				a.Recycle();
			}
			{
				// Grab the background, and set it as ours.
				if (Background != null)
				{
					borderDrawable.setBackground(Background);
				}
			}
		

			// This goes through the override, which hands the border drawable itself straight to
			// the base view.
			SetBackgroundDrawable(borderDrawable);
		}

		[Obsolete("deprecated")]
		public override void SetBackgroundDrawable(Drawable d)
		{
			// Only the border drawable becomes the view's real background. Any other drawable is
			// stored inside it, so the borders stay.
			if (d == borderDrawable)
			{
				base.SetBackgroundDrawable(d);
				return;
			}


			if (borderDrawable == null)
			{
				borderDrawable = new BorderDrawable();
			}

			borderDrawable.setBackground(d);
		}
	}
	
}
