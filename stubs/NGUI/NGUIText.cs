// Stand-in for NGUI's NGUIText: only the Alignment enum, which the alert box takes.
public static class NGUIText
{
    public enum Alignment
    {
        Automatic,
        Left,
        Center,
        Right,
        Justified,
    }
}
