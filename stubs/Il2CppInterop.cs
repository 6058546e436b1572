// Stand-in for Il2CppInterop, which wraps the host game's IL2CPP arrays for C#: here a plain managed array.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        internal readonly T[] items;
        public Il2CppStructArray(T[] items) => this.items = items;
    }
}
