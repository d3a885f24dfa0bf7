// Stand-in for the Java bindings (Java.Lang) the Android API stand-ins derive from: an object's
// class and the reflection calls the app makes, answered by .NET reflection on the stand-in type.
using System.Reflection;

namespace Java.Lang
{
    public class Object
    {
        public Class Class => new(GetType());
    }

    public class Class
    {
        const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        readonly Type type;

        internal Class(Type type) => this.type = type;

        public Reflect.Method GetMethod(string name) => Find(name, Instance);

        public Reflect.Method GetDeclaredMethod(string name) => Find(name, Instance | BindingFlags.DeclaredOnly);

        Reflect.Method Find(string name, BindingFlags flags) =>
            new(type.GetMethod(name, flags) ?? throw new MissingMethodException(type.FullName, name));
    }
}

namespace Java.Lang.Reflect
{
    public class Method
    {
        readonly MethodInfo method;

        internal Method(MethodInfo method) => this.method = method;

        public bool Accessible { get; set; }

        public object Invoke(object obj, params object[] args) => method.Invoke(obj, args);
    }
}
