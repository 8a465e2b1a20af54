// Stand-in for the IL2CPP interop layer (Il2CppInterop, Il2CppSystem): here the game's types
// are plain .NET types, so an IL2CPP type is the .NET type and an IL2CPP list is a .NET list.
using System;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type Of<T>() => typeof(T);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
