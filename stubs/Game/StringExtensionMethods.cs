// Stand-in for the game's string helpers: a stable string hash of the stand-in's own (FNV-1a),
// the same in every run, used for ZDO keys and prefab hashes.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619u;
            }

            return (int)hash;
        }
    }
}
