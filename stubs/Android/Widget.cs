// Stands in for Android.Widget as Xamarin binds it, for com.rengwuxian.materialedittext, and for the framework's Android.Resource constants.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum LayoutRules { AlignLeft = 5, AlignParentBottom = 12, AlignParentRight = 11 }

    public class TextView : View
    {
        string text = "";
        public TextView(Context context) : base(context) { }
        public string Text
        {
            get => text;
            set
            {
                var before = text;
                text = value ?? "";
                TextChanged?.Invoke(this, new TextChangedEventArgs(text, 0, before.Length, text.Length));
                AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs());
            }
        }
        public string Hint { get; set; }
        public string Error { get; set; }
        public InputTypes InputType { get; set; }
        public IMovementMethod MovementMethod { get; set; }
        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
        /// <summary>
        /// The BufferType argument is ignored in this stub; Android's TextView uses it to choose
        /// what kind of text buffer it keeps.
        /// </summary>
        public void SetText(string text, BufferType type) => Text = text;
        /// <summary>
        /// SetTextAppearance has an empty body here, so the style resource is never applied;
        /// Android's TextView takes text size, color and typeface from that style.
        /// </summary>
        public void SetTextAppearance(Context context, int resId) { }
        /// <summary>
        /// The color is ignored in this stub, unlike Android's TextView, which changes the text
        /// color.
        /// </summary>
        public void SetTextColor(Color color) { }
        public enum BufferType { Normal, Spannable, Editable }
    }
    public class EditText : TextView { public EditText(Context context) : base(context) { } }
    public class Button : TextView { public Button(Context context) : base(context) { } }
    public class CompoundButton : Button
    {
        bool isChecked;
        public CompoundButton(Context context) : base(context) { }
        public bool Checked
        {
            get => isChecked;
            set { if (isChecked == value) return; isChecked = value; CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value)); }
        }
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        public override bool PerformClick() { Checked = !Checked; base.PerformClick(); return true; }
        public class CheckedChangeEventArgs : EventArgs { public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; } public bool IsChecked { get; } }
    }
    public class CheckBox : CompoundButton { public CheckBox(Context context) : base(context) { } }
    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        /// <summary>
        /// The attrs and defStyle arguments are ignored in this stub, whereas Android's ImageView
        /// reads its XML attributes, such as the image source, from them.
        /// </summary>
        public ImageView(Context context, IAttributeSet attrs) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs, int defStyle) : base(context) { }
        public Drawable Drawable { get; private set; }
        public void SetImageDrawable(Drawable drawable) => Drawable = drawable;
    }
    public class ImageButton : ImageView { public ImageButton(Context context) : base(context) { } }
    public class ProgressBar : View { public ProgressBar(Context context) : base(context) { } public bool Indeterminate { get; set; } }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context) { }
        public Orientation Orientation { get; set; }
        internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);
        public new class LayoutParams : MarginLayoutParams { public LayoutParams(int width, int height) : base(width, height) { } public GravityFlags Gravity { get; set; } }
    }
    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);
        /// <summary>
        /// AddRule stores nothing in this stub, while Android's RelativeLayout.LayoutParams keeps
        /// the rule and uses it when it lays the child out.
        /// </summary>
        public new class LayoutParams : MarginLayoutParams { public LayoutParams(int width, int height) : base(width, height) { } public void AddRule(LayoutRules verb) { } }
    }
    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context) { }
    }
    public class ScrollView : FrameLayout { public ScrollView(Context context) : base(context) { } }

    public interface IFilterable : Android.Runtime.IJavaObject { Filter Filter { get; } }
    public abstract class Filter : Java.Lang.Object
    {
        protected abstract FilterResults PerformFiltering(Java.Lang.ICharSequence constraint);
        protected abstract void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results);
        public void InvokeFilter(string constraint)
        {
            var cs = (Java.Lang.ICharSequence)(Java.Lang.Object)(constraint ?? "");
            Phone.Ui(() => PublishResults(cs, PerformFiltering(cs)));
        }
        public class FilterResults : Java.Lang.Object
        {
            public Java.Lang.Object Values { get; set; }
            public int Count { get; set; }
        }
    }
}

namespace com.rengwuxian.materialedittext
{
    public class MaterialEditText : Android.Widget.EditText
    {
        public MaterialEditText(Context context) : base(context) { }
        public MaterialEditText(Context context, IAttributeSet attrs) : base(context) { }
    }
}

namespace Android
{
    public static class Resource
    {
        public static class Id { public const int Home = 16908332, Content = 16908290; }
        public static class Drawable { public const int IcMenuRevert = 17301580, IcMenuCloseClearCancel = 17301560, SymActionEmail = 17301647; }
        public static class Style { public const int TextAppearanceLarge = 16973890, TextAppearanceMedium = 16973892; }
        public static class Color { public const int Black = 17170444; }
    }
}
