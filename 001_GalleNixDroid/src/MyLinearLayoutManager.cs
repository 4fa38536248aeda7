/*
 * Lets a RecyclerView size itself to its content by measuring every item during the layout
 * manager's measure pass. Along the orientation, item sizes plus margins are summed, and the cross
 * size comes from the first item. An exact measure spec overrides either result.
 */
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
using Android.Support.V7.Widget;
namespace GalleNix.Droid
{
	#region LinearLayoutWrapping

	public class MyLinearLayoutManager : LinearLayoutManager
	{
		/// <summary>
		/// Output buffer reused for every item. If no view comes back for a position, the previous
		/// item's values stay here.
		/// </summary>
		int[] mMeasuredDimension = new int[2];


		public MyLinearLayoutManager(Context context, [GeneratedEnum] int orientation, bool reverseLayout)
			: base(context, orientation, reverseLayout)
		{

		}
		public override void OnMeasure(RecyclerView.Recycler recycler, RecyclerView.State state,
									 int widthSpec, int heightSpec)
		{

			MeasureSpecMode widthMode = View.MeasureSpec.GetMode(widthSpec);
			MeasureSpecMode heightMode = View.MeasureSpec.GetMode(heightSpec);
			int widthSize = View.MeasureSpec.GetSize(widthSpec);
			int heightSize = View.MeasureSpec.GetSize(heightSpec);

			int width = 0;
			int height = 0;
			// Every item is fetched and measured on each pass, so the cost grows with the item
			// count.
			for (int i = 0; i < ItemCount; i++)
			{
				measureScrapChild(recycler, i,
								View.MeasureSpec.MakeMeasureSpec(i, MeasureSpecMode.Unspecified),
								View.MeasureSpec.MakeMeasureSpec(i, MeasureSpecMode.Unspecified),
								mMeasuredDimension);

				if (Orientation == (int)Android.Widget.Orientation.Horizontal)
				{
					width = width + mMeasuredDimension[0];
					if (i == 0) height = mMeasuredDimension[1];
				}
				else
				{
					height = height + mMeasuredDimension[1];
					if (i == 0) width = mMeasuredDimension[0];
				}
			}


			// Only an exact spec replaces the content size. At-most and unspecified specs keep the
			// summed size, even when it exceeds the at-most bound.
			if (widthMode != MeasureSpecMode.AtMost && widthMode != MeasureSpecMode.Unspecified && widthMode == MeasureSpecMode.Exactly)
			{
				width = widthSize;
			}

			if (heightMode != MeasureSpecMode.AtMost && heightMode != MeasureSpecMode.Unspecified && heightMode == MeasureSpecMode.Exactly)
			{
				height = heightSize;
			}

			SetMeasuredDimension(width, height);
		}

		/// <summary>
		/// Measures one item including margins into measuredDimension and returns the view to the
		/// recycler. The item is measured also before any child is attached, on the first pass.
		/// </summary>
		private void measureScrapChild(RecyclerView.Recycler recycler, int position, int widthSpec,
									 int heightSpec, int[] measuredDimension)
		{


			if (ItemCount == 0)
				return;

			// The view is recycled again once it has been measured, so layout can reuse it.
			View view = recycler.GetViewForPosition(position);
			if (view != null)
			{

				var p = (RecyclerView.LayoutParams)view.LayoutParameters;
				// The child specs take the manager's padding off the parent spec and respect the
				// item's own layout width and height.
				int childWidthSpec = ViewGroup.GetChildMeasureSpec(widthSpec,
														  PaddingLeft + PaddingRight, p.Width);
				int childHeightSpec = ViewGroup.GetChildMeasureSpec(heightSpec,
															PaddingTop + PaddingBottom, p.Height);
				view.Measure(childWidthSpec, childHeightSpec);

				measuredDimension[0] = view.MeasuredWidth + p.LeftMargin + p.RightMargin;
				measuredDimension[1] = view.MeasuredHeight + p.BottomMargin + p.TopMargin;
				recycler.RecycleView(view);
			}
		}

	}
	#endregion
}
