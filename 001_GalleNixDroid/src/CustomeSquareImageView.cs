/*
 * An ImageView that, once it has a drawable, measures itself as a square whose side is the size
 * given by the height spec; without a drawable it falls back to normal ImageView measuring.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;

using Squareup.Picasso;
using Java.Lang;
using Path = System.IO.Path;

namespace GalleNix.Droid
{
    public class CustomeSquareImageView : ImageView
    {
        public CustomeSquareImageView(Context context) : base(context)
        {

        }


        public CustomeSquareImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public CustomeSquareImageView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            if (this.Drawable != null)
            {
                // The spec's mode is ignored: for a 200 px height spec the view measures 200 by
                // 200, whatever width the parent offered.
                var height = MeasureSpec.GetSize(heightMeasureSpec);
                var width = height;

                this.SetMeasuredDimension(width, height);

            }
            else
            {
                base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
            }
        }
    }
}
