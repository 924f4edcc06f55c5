// Stand-in for the game's soft-referenced asset system: asset ids (128-bit, written as 32 hex
// digits), a runtime manifest that the content table fills, and soft references that load from it
// synchronously.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        public ulong m_high, m_low;

        public AssetID(ulong high, ulong low) { m_high = high; m_low = low; }

        public static bool TryParse(string text, out AssetID id)
        {
            id = default;
            if (text == null || text.Length != 32 ||
                !ulong.TryParse(text.Substring(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong high) ||
                !ulong.TryParse(text.Substring(16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong low))
                return false;
            id = new AssetID(high, low);
            return true;
        }

        public bool IsValid => m_high != 0UL || m_low != 0UL;
        public bool Equals(AssetID other) => m_high == other.m_high && m_low == other.m_low;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_high, m_low);
        public override string ToString() => m_high.ToString("x16") + m_low.ToString("x16");
    }

    /// <summary>The assets the game ships, by id (filled by the stand-in's content table).</summary>
    public static class Runtime
    {
        private static readonly Dictionary<AssetID, UnityEngine.Object> s_assets = new Dictionary<AssetID, UnityEngine.Object>();

        public static void Register(AssetID id, UnityEngine.Object asset) => s_assets[id] = asset;
        internal static UnityEngine.Object Get(AssetID id) => s_assets.TryGetValue(id, out UnityEngine.Object asset) ? asset : null;
    }

    [Serializable]
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        [NonSerialized] private T m_asset;

        public SoftReference(AssetID assetID) { m_assetID = assetID; m_asset = null; }

        /// <summary>The asset's name; throws when the id is in no manifest.</summary>
        public string Name => (Runtime.Get(m_assetID) ?? throw new InvalidOperationException("Asset " + m_assetID + " is not in the runtime manifest.")).name;

        public T Asset => m_asset != null ? m_asset : Runtime.Get(m_assetID) as T;

        public void Load() => m_asset = Runtime.Get(m_assetID) as T;
        public void WaitForLoadToComplete() { }
        public void HoldReference() { }
        public void Release() { }
    }
}
