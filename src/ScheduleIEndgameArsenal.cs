/*
 * Holds a fixed table of three weapon records, each with prices, rank, tier and firing stats, and
 * finds one by its identifier.
 */
using System;
using System.Linq;

namespace ScheduleIEndgameArsenal;
internal sealed record WeaponSpec(string Id, string Name, string AmmoName, int Rank, int Tier,
    float Price, float AmmoPrice, int Capacity, bool Automatic, float Damage, float FireInterval,
    float Range, float AimFov, float HipSpread, float AimSpread)
{
    /// <summary>
    /// Built from the weapon's identifier, so "eg_m4" yields "eg_m4_ammo".
    /// </summary>
    public string AmmoId => Id + "_ammo";
}
internal static class WeaponCatalog
{
    public static readonly WeaponSpec[] All = [
        new("eg_auto_pistol", "Automatic Pistol", "Automatic Pistol Rounds", 8, 5, 18000f, 450f, 20, true,
            38f, .10f, 90f, 12f, 2.5f, .65f),
        new("eg_m4", "M4 Rifle", "M4 Rounds", 9, 3, 35000f, 900f, 30, true, 62f, .12f, 180f, 22f, 2f, .25f),
        new("eg_sniper", "Sniper Rifle", "Sniper Rounds", 10, 1, 60000f, 1200f, 5, false,
            180f, 1.25f, 500f, 48f, 4f, .035f)
    ];
    /// <summary>
    /// A null id returns null without searching. Matching is ordinal and case-sensitive, and an
    /// unknown id also yields null.
    /// </summary>
    public static WeaponSpec Find(string id) => id is null ? null : All.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal));
}
