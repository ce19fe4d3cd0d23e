// Stands in for Il2CppSystem, the IL2CPP side of the .NET base library as Il2CppInterop exposes it:
// Object.GetIl2CppType, Type and its reflection (over the managed type here) and the generic
// collections the game's fields are typed with (the managed collections here).
namespace Il2CppSystem
{
    public class Object
    {
        public Type GetIl2CppType() => new Type(GetType());
    }

    public class Type
    {
        internal readonly System.Type Managed;

        internal Type(System.Type managed) { Managed = managed; }

        public string FullName => Managed.FullName;
        public Type BaseType => Managed.BaseType == null ? null : new Type(Managed.BaseType);

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Reflection.FieldInfo> GetFields(Reflection.BindingFlags flags) =>
            System.Array.ConvertAll(Managed.GetFields((System.Reflection.BindingFlags)flags), f => new Reflection.FieldInfo(f.Name));

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Reflection.PropertyInfo> GetProperties(Reflection.BindingFlags flags) =>
            System.Array.ConvertAll(Managed.GetProperties((System.Reflection.BindingFlags)flags), p => new Reflection.PropertyInfo(p.Name));
    }
}

namespace Il2CppSystem.Reflection
{
    [System.Flags]
    public enum BindingFlags { Instance = 4, Public = 16 }

    public class MemberInfo
    {
        internal MemberInfo(string name) { Name = name; }
        public string Name { get; }
    }

    public class FieldInfo : MemberInfo { internal FieldInfo(string name) : base(name) { } }

    public class PropertyInfo : MemberInfo { internal PropertyInfo(string name) : base(name) { } }
}

namespace Il2CppSystem.Collections.Generic
{
    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }

    public class SortedList<TKey, TValue> : System.Collections.Generic.SortedList<TKey, TValue> { }
}
