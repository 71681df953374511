// Stand-in for the parts of the Unity engine, of Il2CppSystem and of the Il2Cpp interop layer that
// the mod calls: objects that stay live until destroyed and the search for them, hide flags, the
// game's clock (which the host sets), and the interop array and list types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>An engine object, live from its creation until <see cref="Destroy"/>.</summary>
    public class Object
    {
        private static readonly List<Object> Live = new();

        public Object() => Live.Add( this );

        public string name { get; set; } = "";

        public HideFlags hideFlags { get; set; }

        public static void Destroy( Object obj ) => Live.Remove( obj );

        internal static IEnumerable<Object> All => Live;
    }

    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32,
    }

    public class Material : Object
    {
    }

    public class Texture2D : Object
    {
    }

    public static class Resources
    {
        /// <summary>The live objects of type T.</summary>
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object => new( Object.All.OfType<T>().ToArray() );
    }

    public static class Mathf
    {
        public static int RoundToInt( float f ) => (int)Math.Round( f );
    }

    public static class Time
    {
        /// <summary>Seconds since the game started; the host advances it every frame.</summary>
        public static float unscaledTime { get; set; }
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SDFAA,
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An array handed over from the game.</summary>
    public sealed class Il2CppReferenceArray<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppReferenceArray( T[] items ) => _items = items;

        public int Length => _items.Length;

        public IEnumerator<T> GetEnumerator() => ( (IEnumerable<T>)_items ).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The game's own list type.</summary>
    public class List<T> : global::System.Collections.Generic.List<T>
    {
    }
}
