// Stand-in for the PerlinNoise helper that shakes the game camera: seeded 1D gradient (Perlin) noise,
// summed over octaves into fractal noise.
using System;

public class PerlinNoise
{
    readonly int[] permutation = new int[512];
    readonly float[] gradients = new float[256];

    /// <summary>The same seed gives the same noise.</summary>
    public PerlinNoise(int seed)
    {
        Random random = new Random(seed);
        for (int i = 0; i < 256; i++)
        {
            permutation[i] = i;
            gradients[i] = (float)(random.NextDouble() * 2.0 - 1.0);
        }
        for (int i = 255; i > 0; i--)
        {
            int j = random.Next(i + 1);
            int swap = permutation[i];
            permutation[i] = permutation[j];
            permutation[j] = swap;
        }
        for (int i = 0; i < 256; i++)
        {
            permutation[256 + i] = permutation[i];
        }
    }

    /// <summary>Noise at x, about -0.5..0.5, 0 at whole numbers and smooth in between.</summary>
    float Noise1D(float x)
    {
        int cell = (int)Math.Floor(x);
        float f = x - cell;
        int i = cell & 255;
        float g0 = gradients[permutation[i]];
        float g1 = gradients[permutation[i + 1]];
        float fade = f * f * f * (f * (f * 6f - 15f) + 10f);
        float v0 = g0 * f;
        float v1 = g1 * (f - 1f);
        return v0 + (v1 - v0) * fade;
    }

    /// <summary>The sum of octaves of noise, each at twice the frequency and half the amplitude of the last.</summary>
    public float FractalNoise1D(float x, int octaves, float frequency, float amplitude)
    {
        float sum = 0f;
        for (int octave = 0; octave < octaves; octave++)
        {
            sum += Noise1D(x * frequency) * amplitude;
            frequency *= 2f;
            amplitude *= 0.5f;
        }
        return sum;
    }
}
