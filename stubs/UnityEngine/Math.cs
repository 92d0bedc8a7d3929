// Stand-in for Unity's math types (UnityEngine): Vector2, Mathf and a seedable Random.
namespace UnityEngine;

/// <summary>
/// Imitates Unity math types. Random.value here never reaches 1, unlike Unity's inclusive range.
/// </summary>
public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }
}

public static class Mathf
{
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
}

public static class Random
{
    private static System.Random _random = new();

    public static float value => _random.NextSingle();

    public static void InitState(int seed) => _random = new System.Random(seed);

    /// <summary>The maximum is excluded.</summary>
    public static int Range(int minInclusive, int maxExclusive) => _random.Next(minInclusive, maxExclusive);

    public static float Range(float minInclusive, float maxInclusive) =>
        minInclusive + (maxInclusive - minInclusive) * _random.NextSingle();
}
