namespace EvdeZo.BifrostBreakout
{
    /// <summary>
    /// The rules of the infested nests that don't depend on the world: the ring layout's seed and
    /// when an owned root must go.
    /// </summary>
    internal static class InfestedNestRules
    {
        /// <summary>
        /// Mixes both parts of the nest's ZDO id, so the same nest gets the same ring in every run.
        /// </summary>
        internal static int Seed(long userId, uint id)
        {
            unchecked
            {
                ulong mixed = (ulong)userId * 0x9E3779B97F4A7C15UL ^ id * 0xC2B2AE3D27D4EB4FUL;
                mixed ^= mixed >> 29;
                return (int)(mixed ^ mixed >> 32);
            }
        }

        /// <summary>
        /// A root goes when the feature is off, or its nest is gone, dead or no longer in the Black Forest.
        /// </summary>
        internal static bool ShouldRemove(bool enabled, bool parentPresent, bool parentAlive, bool biomeStillBlackForest)
        {
            return !enabled || !parentPresent || !parentAlive || !biomeStillBlackForest;
        }
    }
}
