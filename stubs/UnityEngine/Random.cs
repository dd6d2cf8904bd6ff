// Stand-in for UnityEngine.Random: a seedable generator (InitState makes a run repeatable).
namespace UnityEngine
{
    public static partial class Random
    {
        private static System.Random _rng = new();

        public static void InitState(int seed) => _rng = new System.Random(seed);

        /// <summary>A float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);

        /// <summary>An int in [minInclusive, maxExclusive); min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
    }
}
