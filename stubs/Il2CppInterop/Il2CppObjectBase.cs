// Stand-in for Il2CppInterop's runtime types: in the game every managed wrapper points at a native object.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long lastPointer;

        protected Il2CppObjectBase() => NewPointer();

        /// <summary>A distinct nonzero value per object, as a native address would be.</summary>
        public IntPtr Pointer { get; private set; }

        /// <summary>A copy (MemberwiseClone) is another native object, so it gets its own pointer.</summary>
        internal void NewPointer() => Pointer = new IntPtr(Interlocked.Increment(ref lastPointer));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using System.Collections.Generic;

    public sealed class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] items;

        public Il2CppStructArray(int length) => items = new T[length];
        public Il2CppStructArray(T[] values) => items = values;

        public int Length => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public T[] ToArray() => (T[])items.Clone();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        public static implicit operator Il2CppStructArray<T>(T[] values) => new(values);
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>The namespace the mod imports; no member of it is called.</summary>
    public static class IL2CPP
    {
    }
}

namespace Il2CppSystem
{
    /// <summary>An Il2Cpp object; built from a value it is that value boxed.</summary>
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly object boxed;

        public Object() { }
        public Object(object value) => boxed = value;

        public T Unbox<T>() where T : struct => (T)boxed;
    }
}
