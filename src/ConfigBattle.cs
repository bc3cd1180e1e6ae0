/// <summary>
/// The game settings' battle multipliers (the rest of Config is in the game layer's file).
/// 1 leaves a stat as it is.
/// </summary>
public partial class Config
{
    public static float towerHpMultiple = 1f;
    public static float pvpAtkMultiple  = 1f;
    public static float pvpHpMultiple   = 1f;
    public static float pvpRhpMultiple  = 1f;
}
