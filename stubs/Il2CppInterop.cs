/*
 * Stand-in for the IL2CPP interop layer (Il2CppInterop and the Il2CppSystem wrappers). Every
 * engine and game object gets a native pointer of its own, and a wrapper made from a pointer
 * answers for the object behind it. Written for this project; not the interop library.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long s_NextPointer = 0x1000;
        private static readonly Dictionary<nint, WeakReference<Il2CppObjectBase>> s_Objects = [];

        public nint Pointer { get; private set; }

        public Il2CppObjectBase() => Renew();

        /// <summary>A wrapper for the object behind an existing pointer.</summary>
        protected Il2CppObjectBase(nint pointer) => Pointer = pointer;

        /// <summary>Gives the object a pointer of its own, as a copied object needs.</summary>
        internal void Renew()
        {
            Pointer = (nint)Interlocked.Add(ref s_NextPointer, 16);
            lock (s_Objects) s_Objects[Pointer] = new WeakReference<Il2CppObjectBase>(this);
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public Il2CppSystem.Type GetIl2CppType()
        {
            Il2CppObjectBase target = null;
            lock (s_Objects) s_Objects.GetValueOrDefault(Pointer)?.TryGetTarget(out target);
            return new Il2CppSystem.Type((target ?? this).GetType());
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T>, UnityEngine.IRemappable where T : class
    {
        private readonly T[] m_Items;

        public Il2CppReferenceArray(T[] items) => m_Items = (T[])items.Clone();

        public T this[int index] { get => m_Items[index]; set => m_Items[index] = value; }
        public int Length => m_Items.Length;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        object UnityEngine.IRemappable.Remap(Func<object, object> map) => new Il2CppReferenceArray<T>(m_Items.Select(i => (T)map(i)).ToArray());
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public class Type
    {
        private readonly System.Type m_Type;
        internal Type(System.Type type) => m_Type = type;
        public string Name => m_Type.Name;
        public string FullName => m_Type.FullName;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> m_Items = [];

        public int Count => m_Items.Count;
        public T this[int index] { get => m_Items[index]; set => m_Items[index] = value; }
        public void Add(T item) => m_Items.Add(item);
        public IEnumerator<T> GetEnumerator() => m_Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
