/*
 * Draws a rectangular frame whose four sides each have their own width and color, around an
 * optional wrapped drawable. Widths and colors are set through the setters or the paired
 * set*Border helpers and are read only when Draw runs, so a change shows at the next redraw. Draw
 * shrinks the bounds by the four widths and paints the wrapped background into that inner area. It
 * then fills each side with a non-zero width as a trapezoid whose slanted ends meet the
 * neighbouring sides at the corners. All widths start at zero, so a new instance draws only its
 * background.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace GalleNix.Droid
{
    public class BorderDrawable : Drawable
    {
        /// <summary>
        /// Widths are in canvas pixels. A width of 0 or less draws no side, but the inner area is
        /// still inset by the value as given.
        /// </summary>
        private int           mLeftBorderWidth;
        private Color         mLeftBorderColor  = Android.Graphics.Color.Black;

        private int           mRightBorderWidth;
        private Color         mRightBorderColor = Android.Graphics.Color.Black;

        private int           mTopBorderWidth;
        private Color         mTopBorderColor   = Android.Graphics.Color.Black;

        private int           mBottomBorderWidth;
        private Color         mBottomBorderColor= Android.Graphics.Color.Black;

        /// <summary>
        /// The paint and path are reused by every Draw call; rect and tRect are replaced there with
        /// fresh copies of the bounds.
        /// </summary>
        private Paint         paint;
        private Rect          rect;
        private Path          path;
        private Rect          tRect;
        /// <summary>
        /// Optional content drawn inside the borders. It may be null, and then only the borders are
        /// painted.
        /// </summary>
        private Drawable      background;

        public BorderDrawable(Android.Graphics.Drawables.Drawable background)
        {
            this.paint = new Android.Graphics.Paint();
            this.rect  = new Android.Graphics.Rect();
            this.path  = new Android.Graphics.Path();
            this.background = background;
        }

        public BorderDrawable()
        {
            this.paint = new Android.Graphics.Paint();
            this.rect  = new Android.Graphics.Rect();
            this.path  = new Android.Graphics.Path();
        }

        public void setBackground(Android.Graphics.Drawables.Drawable background) 
        {
            this.background = background;
        }

        public Android.Graphics.Drawables.Drawable getBackground() 
        {
            return background;
        }

        public override void Draw(Canvas  canvas)
        {
            // rect keeps the full bounds for the border shapes, and tRect becomes the inner area.
            // Example: bounds (0,0,100,50) with left 10, top 5, right 0 and bottom 5 give tRect
            // (10,5,100,45).
            rect  = base.CopyBounds();
            tRect = base.CopyBounds();
            tRect.Left   += mLeftBorderWidth;
            tRect.Right  -= mRightBorderWidth;
            tRect.Top    += mTopBorderWidth;
            tRect.Bottom -= mBottomBorderWidth;

            // The drawable's own bounds are narrowed to the inner area while the background draws,
            // then put back right after. The border shapes below therefore use the full rect.
            SetBounds(tRect.Left, tRect.Top, tRect.Right, tRect.Bottom);

            if (this.background != null) {
                // The background is stretched to the inner area, so it is drawn inside the border
                // widths.
                background.SetBounds(tRect.Left, tRect.Top, tRect.Right, tRect.Bottom);
                background.Draw(canvas);
            }

            SetBounds(rect.Left, rect.Top, rect.Right, rect.Bottom);

            // The shared paint is set up fresh on each draw: no path effect, fill mode and a
            // hairline stroke, so each side is a solid filled polygon.
            paint.SetPathEffect(null);
            paint.SetStyle(Paint.Style.FillAndStroke);
            paint.AntiAlias = true;
            paint.StrokeWidth = 0;

            canvas.Save();
            //left
            if (mLeftBorderWidth > 0) 
            {
                // The left side runs from the outer corners to the inner corners. With the example
                // above its points are (0,0), (10,5), (10,45) and (0,50), so its ends are cut on a
                // diagonal to meet the top and bottom borders.
                path.Reset();
                paint.Color = mLeftBorderColor;
                path.MoveTo(rect.Left, rect.Top);
                path.LineTo(rect.Left + mLeftBorderWidth, rect.Top + mTopBorderWidth);
                path.LineTo(rect.Left + mLeftBorderWidth, rect.Bottom - mBottomBorderWidth);
                path.LineTo(rect.Left, rect.Bottom);
                path.Close();
                canvas.DrawPath(path, paint);
            }
            //right
            if (mRightBorderWidth > 0) 
            {
                // The right side mirrors the left, inset from rect.Right.
                path.Reset();
                paint.Color = mRightBorderColor;
                path.MoveTo(rect.Right, rect.Top);
                path.LineTo(rect.Right - mRightBorderWidth, rect.Top + mTopBorderWidth);
                path.LineTo(rect.Right - mRightBorderWidth, rect.Bottom - mBottomBorderWidth);
                path.LineTo(rect.Right, rect.Bottom);
                path.Close();
                canvas.DrawPath(path, paint);
            }
            //top
            if (mTopBorderWidth > 0) 
            {
                // The top side shares the diagonals of the side borders, so the corners meet
                // without overlap. In the example its points are (0,0), (10,5), (100,5) and
                // (100,0).
                path.Reset();
                paint.Color = mTopBorderColor;
                path.MoveTo(rect.Left, rect.Top);
                path.LineTo(rect.Left + mLeftBorderWidth, rect.Top + mTopBorderWidth);
                path.LineTo(rect.Right - mRightBorderWidth, rect.Top + mTopBorderWidth);
                path.LineTo(rect.Right, rect.Top);
                path.Close();
                canvas.DrawPath(path, paint);
            }
            //bottom
            if (mBottomBorderWidth > 0) 
            {
                // The bottom side mirrors the top, inset from rect.Bottom.
                path.Reset();
                paint.Color = mBottomBorderColor;
                path.MoveTo(rect.Left, rect.Bottom);
                path.LineTo(rect.Left + mLeftBorderWidth, rect.Bottom - mBottomBorderWidth);
                path.LineTo(rect.Right - mRightBorderWidth, rect.Bottom - mBottomBorderWidth);
                path.LineTo(rect.Right, rect.Bottom);
                path.Close();
                canvas.DrawPath(path, paint);
            }

            canvas.Restore();

        }

        public int getLeftBorderWidth() 
        {
            return mLeftBorderWidth;
        }

        public void setLeftBorderWidth(int mLeftBorderWidth)
        {
            this.mLeftBorderWidth = mLeftBorderWidth;
        }

        public int getRightBorderWidth()
        {
            return mRightBorderWidth;
        }

        public void setRightBorderWidth(int mRightBorderWidth) 
        {
            this.mRightBorderWidth = mRightBorderWidth;
        }

        /// <summary>
        /// The color getters return the Color as its packed int value.
        /// </summary>
        public int getLeftBorderColor() 
        {
            return mLeftBorderColor; 
        }

        public void setLeftBorderColor(Color mLeftBorderColor)
        {
            this.mLeftBorderColor = mLeftBorderColor;
        }

        public int getRightBorderColor() 
        {
            return mRightBorderColor;
        }

        public void setRightBorderColor(Color mRightBorderColor)
        {
            this.mRightBorderColor = mRightBorderColor;
        }

        public int getTopBorderWidth() 
        {
            return mTopBorderWidth;
        }

        public void setTopBorderWidth(int mTopBorderWidth)
        {
            this.mTopBorderWidth = mTopBorderWidth;
        }

        public int getBottomBorderWidth()
        {
            return mBottomBorderWidth;
        }

        public void setBottomBorderWidth(int mBottomBorderWidth)
        {
            this.mBottomBorderWidth = mBottomBorderWidth;
        }

        public int getTopBorderColor()
        {
            return mTopBorderColor;
        }

        public void  setTopBorderColor(Color mTopBorderColor)
        {
            this.mTopBorderColor = mTopBorderColor;
        }

        public int getBottomBorderColor()
        {
            return mBottomBorderColor;
        }

        public void setBottomBorderColor(Color mBottomBorderColor)
        {
            this.mBottomBorderColor = mBottomBorderColor;
        }

        /// <summary>
        /// Each set*Border helper sets one side's width and color together. Nothing is redrawn
        /// until the next Draw.
        /// </summary>
        public void setLeftBorder(int width, Color color) 
        {
             setLeftBorderWidth(width);
             setLeftBorderColor(color);
        }

        public void setTopBorder(int width, Color color) 
        {
            setTopBorderWidth(width);
            setTopBorderColor(color);
        }

        public void setRightBorder(int width, Color color) 
        {
            setRightBorderWidth(width);
            setRightBorderColor(color);
        }

        public void setBottomBorder(int width, Color color) 
        {
            setBottomBorderWidth(width);
            setBottomBorderColor(color);
        }

        public override void SetAlpha(int alpha)
        {
        }

        public override int Opacity {
            get {
                // PixelFormat.TRANSLUCENT (-3): only the borders and the wrapped background are
                // drawn, so what lies behind may show through.
                return -3;
            }
        }

        public override void SetColorFilter(ColorFilter cf)
        {
        }

    }
}
