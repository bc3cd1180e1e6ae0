// Stand-in for the Unity engine: the Android bridge (AndroidJavaClass/Object/Proxy/Exception).
// A Java class name is routed to the C# type marked [JavaClass("that.name")] (the device
// stand-ins in stubs/Device); its members are found by name and argument count.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Marks a device stand-in as the Java class of that name.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class JavaClassAttribute : Attribute
    {
        public string Name { get; }
        public JavaClassAttribute(string name) { Name = name; }
    }

    public sealed class AndroidJavaException : Exception
    {
        public AndroidJavaException(string message) : base(message) { }
        public AndroidJavaException(string message, Exception inner) : base(message, inner) { }
    }

    public class AndroidJavaObject : IDisposable
    {
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Dictionary<string, Type> classes = new Dictionary<string, Type>();

        internal readonly Type type;
        internal readonly object instance;

        /// <summary>Creates the Java object: the stand-in's constructor with these arguments.</summary>
        public AndroidJavaObject(string className, params object[] args)
        {
            type = FindClass(className);
            args = args ?? new object[0];
            foreach (var ctor in type.GetConstructors(Instance))
            {
                object[] converted;
                if (TryConvert(ctor.GetParameters(), args, out converted))
                {
                    instance = Invoke(() => ctor.Invoke(converted));
                    return;
                }
            }
            throw new AndroidJavaException("java.lang.NoSuchMethodError: no constructor of " + className + " takes " + args.Length + " arguments");
        }

        internal AndroidJavaObject(Type type, object instance)
        {
            this.type = type;
            this.instance = instance;
        }

        /// <summary>
        /// Does nothing here. Unity's AndroidJavaObject.Dispose releases the object's global JNI
        /// reference, but here a disposed object keeps its instance and can still be called.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Unity picks the Java member from a JNI signature built from the argument types. Here the
        /// call goes to the first member that GetMethods lists with this name and argument count
        /// whose parameters accept the arguments after Unwrap and Convert. Overloads of the same
        /// length are therefore chosen by that listing order, not by the best type match.
        /// </summary>
        public void Call(string methodName, params object[] args) { CallMethod(instance, methodName, args); }
        public T Call<T>(string methodName, params object[] args) { return Result<T>(CallMethod(instance, methodName, args)); }
        public void CallStatic(string methodName, params object[] args) { CallMethod(null, methodName, args); }
        public T GetStatic<T>(string fieldName) { return Result<T>(GetStaticField(fieldName)); }

        internal static Type FindClass(string className)
        {
            lock (classes)
            {
                Type t;
                if (classes.TryGetValue(className, out t)) return t;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                    foreach (var candidate in types)
                    {
                        var attr = candidate.GetCustomAttribute<JavaClassAttribute>(false);
                        if (attr != null) classes[attr.Name] = candidate;
                    }
                }
                if (classes.TryGetValue(className, out t)) return t;
            }
            throw new AndroidJavaException("java.lang.ClassNotFoundException: " + className);
        }

        private object CallMethod(object target, string name, object[] args)
        {
            args = args ?? new object[0];
            var flags = target == null ? Static : Instance;
            foreach (var m in type.GetMethods(flags).Where(m => m.Name == name))
            {
                object[] converted;
                if (TryConvert(m.GetParameters(), args, out converted))
                    return Invoke(() => m.Invoke(target, converted));
            }
            throw new AndroidJavaException("java.lang.NoSuchMethodError: no " + (target == null ? "static " : "") + "method " + name + " with " + args.Length + " arguments in " + type.Name);
        }

        private object GetStaticField(string name)
        {
            FieldInfo f = type.GetField(name, Static);
            if (f == null) throw new AndroidJavaException("java.lang.NoSuchFieldError: no field " + name + " in " + type.Name);
            return f.GetValue(null);
        }

        /// <summary>A Java exception thrown by the device surfaces as AndroidJavaException.</summary>
        private static object Invoke(Func<object> call)
        {
            try { return call(); }
            catch (TargetInvocationException e)
            {
                Exception inner = e.InnerException;
                if (inner is AndroidJavaException) throw inner;
                throw new AndroidJavaException(inner.GetType().FullName + ": " + inner.Message, inner);
            }
        }

        private static T Result<T>(object value)
        {
            if (value == null) return default(T);
            if (typeof(T) == typeof(AndroidJavaObject))
                return (T)(object)new AndroidJavaObject(value.GetType(), value);
            return (T)Convert(value, typeof(T));
        }

        /// <summary>A Java object passed as an argument reaches the device as its C# instance.</summary>
        private static object Unwrap(object arg)
        {
            var o = arg as AndroidJavaObject;
            return o != null ? o.instance : arg;
        }

        private static bool Fits(object value, Type type)
        {
            if (value == null) return !type.IsValueType;
            if (type.IsInstanceOfType(value)) return true;
            return value is IConvertible && (type.IsPrimitive || type == typeof(string));
        }

        private static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static bool TryConvert(ParameterInfo[] ps, object[] args, out object[] converted)
        {
            converted = null;
            if (ps.Length != args.Length) return false;
            var result = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                object a = Unwrap(args[i]);
                if (!Fits(a, pt)) return false;
                result[i] = Convert(a, pt);
            }
            converted = result;
            return true;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(FindClass(className), null) { }
    }

    /// <summary>A C# object implementing a Java interface; the device calls it through Invoke.</summary>
    public class AndroidJavaProxy
    {
        /// <summary>
        /// The interface name is ignored here. Unity resolves it as a Java class and fails on an
        /// unknown name; here a wrong name goes unnoticed.
        /// </summary>
        public AndroidJavaProxy(string javaInterface) { }

        /// <summary>Calls this proxy's C# method of that name (any access) with the arguments; the callbacks return nothing.</summary>
        public virtual AndroidJavaObject Invoke(string methodName, object[] args)
        {
            args = args ?? new object[0];
            for (Type t = GetType(); t != null && t != typeof(AndroidJavaProxy); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object[] converted;
                    if (m.Name != methodName || !AndroidJavaObject.TryConvert(m.GetParameters(), args, out converted)) continue;
                    try { m.Invoke(this, converted); }
                    catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                    // The method's return value is dropped and null is returned. Unity's proxy
                    // passes a callback's result back to Java.
                    return null;
                }
            }
            throw new AndroidJavaException("No such proxy method: " + GetType().Name + "." + methodName + " with " + args.Length + " arguments");
        }
    }
}
