/// <summary>
/// Quadratic ease-out from start to end; time 0.5 reaches 75% of the way.
/// </summary>
public static class Tween
{
    public static float EaseOutQuad(float start, float end, float time)
    {
        end -= start;
        return -end * time * (time - 2f) + start;
    }
}
