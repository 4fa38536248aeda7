/*
 * Carries .NET objects through Java-typed APIs. ToJavaObject wraps a value in a JavaHolder, and
 * ToNetObject takes it back out, disposing the holder afterwards.
 */
using System;

using Android.Graphics;
using Android.Graphics.Drawables;

namespace GalleNix.Droid
{
    public class JavaHolder : Java.Lang.Object
    {
        public readonly object Instance;

        public JavaHolder(object instance)
        {
            Instance = instance;
        }
    }

    public static class ObjectExtensions
    {
        public static TObject ToNetObject<TObject>(this Java.Lang.Object value)
        {
            if (value == null)
            {
                // Returns null for null or default(TObject) for structs.
                return default(TObject);
            }

            var holder = value as JavaHolder;

            if (holder == null)
            {
                // Only holders made by ToJavaObject are accepted; any other Java object throws.
                throw new InvalidOperationException("Unable to convert to .NET object. Only Java.Lang.Object created with .ToJavaObject() can be converted.");
            }

            try 
            {
                return (TObject)holder.Instance;
            }
            finally
            {
                // The holder is disposed even when the cast fails, so each wrapper converts back
                // at most once.
                value.Dispose();
            }

        }

        public static Java.Lang.Object ToJavaObject<TObject>(this TObject value)
        {
            // A null reference gives null, but a value type is always wrapped, even its default:
            // for example, an int 0 becomes a JavaHolder.
            if (Object.Equals(value, default(TObject)) && !typeof(TObject).IsValueType)
            {
                // Reference type is null or structs default.
                return null;
            }

            return new JavaHolder(value);
        }
    }
}
