using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Steps the engine's player loop for the tests, from a clean engine each time.</summary>
    public static class EngineLoop
    {
        public static void Reset()
        {
            PlayerLoop.Reset();
        }

        public static void Run(float seconds, float step = 0.1f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += step)
            {
                PlayerLoop.Step(step);
            }
        }
    }
}
