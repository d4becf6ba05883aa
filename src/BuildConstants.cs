namespace ScheduleIEndgameArsenal;

/// <summary>What the loader reads from MelonInfo; the group is the author the Harmony id names.</summary>
internal static class BuildConstants
{
    public const string ModName = "Endgame Arsenal";
    public const string ModVersion = "1.0.5";
    public const string ModGroup = "examplemaker";
}
