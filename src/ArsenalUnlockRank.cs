namespace ScheduleIEndgameArsenal;

/// <summary>
/// The game's eleven ranks in order, so a setting casts to and from ERank by number.
/// </summary>
internal enum ArsenalUnlockRank
{
    StreetRat, Hoodlum, Peddler, Hustler, Bagman, Enforcer, ShotCaller, BlockBoss, Underlord, Baron, Kingpin
}
