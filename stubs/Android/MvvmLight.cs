// Stands in for MvvmLight's Android platform part (GalaSoft.MvvmLight.Platform), which the served MvvmLightLibsStd10 lacks: ActivityBase, NavigationService, DialogService, Binding.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Host;
using GalaSoft.MvvmLight.Helpers;

namespace GalaSoft.MvvmLight.Views
{
    public class ActivityBase : Android.Support.V7.App.AppCompatActivity
    {
        public static ActivityBase CurrentActivity { get; private set; }
        protected override void OnResume() { CurrentActivity = this; base.OnResume(); }
        public Binding<T, T> SetBinding<T>(Expression<Func<T>> sourcePropertyExpression) => BindingExtensions.SetBinding(this, sourcePropertyExpression);
    }

    public class NavigationService : INavigationService
    {
        readonly Dictionary<string, Type> pages = new Dictionary<string, Type>();
        public string CurrentPageKey => pages.FirstOrDefault(p => p.Value == ActivityBase.CurrentActivity?.GetType()).Key;
        public void Configure(string key, Type activityType) => pages[key] = activityType;
        public void GoBack() => ActivityBase.CurrentActivity?.Finish();
        public void NavigateTo(string pageKey) => NavigateTo(pageKey, null);
        /// <summary>
        /// The parameter is dropped here, whereas MvvmLight's service hands it to the started
        /// activity through the intent; an unconfigured key throws KeyNotFoundException from the
        /// dictionary.
        /// </summary>
        public void NavigateTo(string pageKey, object parameter)
        {
            Context from = (Context)ActivityBase.CurrentActivity ?? Application.Context;
            from.StartActivity(new Intent(from, pages[pageKey]));
        }
    }

    public class DialogService : IDialogService
    {
        public Task ShowError(string message, string title, string buttonText, Action afterHideCallback) => Show(message, title, buttonText, null, b => afterHideCallback?.Invoke());
        public Task ShowError(Exception error, string title, string buttonText, Action afterHideCallback) => ShowError(error?.Message, title, buttonText, afterHideCallback);
        public Task ShowMessage(string message, string title) => Show(message, title, null, null, null);
        public Task ShowMessage(string message, string title, string buttonText, Action afterHideCallback) => Show(message, title, buttonText, null, b => afterHideCallback?.Invoke());
        public Task<bool> ShowMessage(string message, string title, string buttonConfirmText, string buttonCancelText, Action<bool> afterHideCallback) => Show(message, title, buttonConfirmText, buttonCancelText ?? "Cancel", afterHideCallback);
        public Task ShowMessageBox(string message, string title) => ShowMessage(message, title);

        static Task<bool> Show(string message, string title, string ok, string cancel, Action<bool> callback)
        {
            var done = new TaskCompletionSource<bool>();
            Phone.Ui(() =>
            {
                var d = new Dialog((Context)ActivityBase.CurrentActivity ?? Application.Context) { MessageText = message };
                d.SetTitle(title);
                void Add(string text, bool result) => d.Actions.Add(new KeyValuePair<string, Action>(text, () => { d.Dismiss(); callback?.Invoke(result); done.TrySetResult(result); }));
                Add(ok ?? "OK", true);
                if (cancel != null) Add(cancel, false);
                d.Show();
            });
            return done.Task;
        }
    }
}

namespace GalaSoft.MvvmLight.Helpers
{
    public abstract class Binding { }

    public class Binding<TSource, TTarget> : Binding
    {
        readonly Expression<Func<TSource>> source;
        internal Binding(Expression<Func<TSource>> source) { this.source = source; }
        public Binding<TSource, TTarget> WhenSourceChanges(Action callback)
        {
            callback();
            // Only the object that directly owns the last member is watched, so for a path such as
            // a.B.C a replaced B goes unnoticed, unlike MvvmLight, which follows each level of the
            // path.
            if (source.Body is MemberExpression m && m.Expression != null
                && Expression.Lambda<Func<object>>(Expression.Convert(m.Expression, typeof(object))).Compile(true)() is INotifyPropertyChanged owner)
                owner.PropertyChanged += (s, e) => { if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == m.Member.Name) Phone.Ui(callback); };
            return this;
        }
    }

    public static class BindingExtensions
    {
        public static Binding<T, T> SetBinding<T>(this object source, Expression<Func<T>> sourcePropertyExpression) => new Binding<T, T>(sourcePropertyExpression);
    }
}
