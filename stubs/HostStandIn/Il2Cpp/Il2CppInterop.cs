// Stands in for Il2CppInterop.Runtime: Il2CppType.Of, the HideFromIl2Cpp attribute and ClassInjector,
// which registers managed MonoBehaviour types with the IL2CPP runtime (here, with no IL2CPP runtime, it
// has nothing to do).
namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    public sealed class HideFromIl2CppAttribute : System.Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}
