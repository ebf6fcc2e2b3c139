// Stand-in for Il2CppInterop (the IL2CPP bridge MelonLoader generates game assemblies with) and the Il2CppSystem.Type
// it hands out: not Il2CppInterop; written from the mod's calls. Objects are plain managed objects here, so TryCast is a
// managed cast, Pointer a unique counter and the arrays wrap managed arrays.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long next;

        public IntPtr Pointer { get; } = new(Interlocked.Increment(ref next));

        public T? TryCast<T>() where T : class => this as T;

        public Il2CppSystem.Type GetIl2CppType() => new(GetType().Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        protected readonly T[] items;

        protected Il2CppArrayBase(T[] items) => this.items = items;

        public int Length => items.Length;

        public T this[int index] { get => items[index]; set => items[index] = value; }

        public T[] ToArray() => (T[])items.Clone();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long length) : base(new T[length]) { }

        public Il2CppStructArray(T[] array) : base(array) { }

        public static implicit operator Il2CppStructArray<T>(T[] array) => new(array);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long length) : base(new T[length]) { }

        public Il2CppReferenceArray(T[] array) : base(array) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] array) => new(array);
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        public Type(string name) => Name = name;

        public string Name { get; }
    }
}
