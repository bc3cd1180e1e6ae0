// Stand-in for NGUI's NGUIText: only the Alignment enum, which the alert box takes (the code passes Center).
public static class NGUIText
{
    public enum Alignment
    {
        Center,
    }
}
