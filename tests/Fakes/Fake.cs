using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Tests.Fakes
{
    /// <summary>
    /// A test double of interface T: members named in calls run their function, the rest return
    /// a default (a completed task for Task, a task of default for Task of T).
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        private Dictionary<string, Func<object[], object>> _calls;

        public static T Of(Dictionary<string, Func<object[], object>> calls)
        {
            var proxy = Create<T, Fake<T>>();
            ((Fake<T>)(object)proxy)._calls = calls;
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            Func<object[], object> call;
            if (_calls.TryGetValue(method.Name, out call)) return call(args);
            var type = method.ReturnType;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                return typeof(Task).GetMethod("FromResult").MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, new object[] { null });
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
