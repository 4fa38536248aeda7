// Stands in for Xamarin's Java bindings (Java.Lang, Java.IO, Java.Interop, Java.Util/Java.Net/Org.Json placeholders) and Android.Runtime.
using System;
using Android.Runtime;

namespace Java.Lang
{
    public class Object : IJavaObject
    {
        public void Dispose() { Dispose(true); }
        /// <summary>
        /// Disposing does nothing here, whereas Xamarin's Java.Lang.Object releases the JNI
        /// reference it holds.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }
        public static implicit operator Object(string s) => s == null ? null : new CharSequence(s);
        public static implicit operator Object(Object[] items) => items == null ? null : new ArrayObject { Items = items };
        public static explicit operator Object[](Object o) => (o as ArrayObject)?.Items;
    }
    sealed class ArrayObject : Object { public Object[] Items; }
    sealed class CharSequence : Object, ICharSequence
    {
        readonly string s;
        public CharSequence(string s) { this.s = s ?? ""; }
        public int Length() => s.Length;
        public override string ToString() => s;
    }
    public interface ICharSequence : IJavaObject { int Length(); }
    public static class JavaSystem { public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
    public class ClassCastException : System.Exception { public ClassCastException(string message) : base(message) { } }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string path;
        public File(string path) { this.path = path; }
        public File(string parent, string child)
        {
            var p = (parent ?? "").TrimEnd('/') + "/" + (child ?? "").Trim('/');
            path = p.Length > 1 ? p.TrimEnd('/') : p;
        }
        public string Path => path;
        public string AbsolutePath => System.IO.Path.GetFullPath(path);
        public bool Exists() => System.IO.File.Exists(path) || System.IO.Directory.Exists(path);
        public bool Mkdirs() { if (Exists()) return false; System.IO.Directory.CreateDirectory(path); return true; }
        public override string ToString() => path;
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute { public ExportAttribute(string name) { Name = name; } public string Name { get; } }
}

namespace Java.Util.Concurrent { public static class Placeholder { } }
namespace Java.Net { public static class Placeholder { } }
namespace Org.Json { public static class Placeholder { } }

namespace Android.Runtime
{
    public interface IJavaObject : IDisposable { }
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
    public static class Extensions
    {
        /// <summary>
        /// A plain CLR cast here, which throws InvalidCastException unless the object already is a
        /// TResult; Xamarin's JavaCast can instead wrap the same Java instance in another binding
        /// type.
        /// </summary>
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject => (TResult)instance;
    }
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}
