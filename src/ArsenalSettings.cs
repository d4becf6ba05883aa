/*
 * Keeps the three guns' shop settings as MelonLoader preference entries and returns either those
 * local values or a host-supplied snapshot. Each WeaponEntries registers four entries for one gun
 * and clamps them through ArsenalSettingsPolicy.Normalize, writing corrected values back. Editing
 * any entry runs EntryChanged, which refreshes every gun, saves the file and invokes the change
 * callback. SetHostSettings fires the same callback when the active snapshot changes. Snapshots
 * are ordered like WeaponCatalog.All, and For depends on that order.
 */
using Il2CppScheduleOne.Economy;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleIEndgameArsenal;

/// <summary>
/// Mutable per-gun shop data: host settings while connected, otherwise
/// the normal local settings.
/// </summary>
internal sealed class ArsenalSettings : IDisposable
{
    readonly MelonPreferences_Category category;
    readonly Action changed;
    readonly WeaponEntries automaticPistol, m4, sniper;
    /// <summary>
    /// Twelve slots for three guns with four entries each; every slot holds an action that Dispose
    /// runs to unsubscribe one handler.
    /// </summary>
    readonly List<Action> unsubscribe = new(12);
    bool disposed;
    /// <summary>
    /// Starts true so that value writes during the constructor's first Refresh do not reach
    /// EntryChanged; it is cleared afterwards.
    /// </summary>
    bool refreshing = true;
    WeaponShopSettings[]? hostSettings;

    internal ArsenalSettings(Action changed)
    {
        this.changed = changed ?? throw new ArgumentNullException(nameof(changed));
        category = MelonPreferences.CreateCategory("ScheduleIEndgameArsenal", "Endgame Arsenal");
        automaticPistol = new(this, "AutomaticPistol", FindDefaults("eg_auto_pistol"));
        m4 = new(this, "M4", FindDefaults("eg_m4"));
        sniper = new(this, "Sniper", FindDefaults("eg_sniper"));
        // Clamps the loaded values and writes back out-of-range ones before the first save.
        Refresh();
        refreshing = false;
        category.SaveToFile(false);
    }

    /// <summary>
    /// The host snapshot is read at the spec's position in WeaponCatalog.All; an id not in the
    /// catalog, or no host snapshot, falls back to the local value.
    /// </summary>
    internal WeaponShopSettings For(WeaponSpec spec)
    {
        if (hostSettings is not null)
            for (int index = 0; index < WeaponCatalog.All.Length; index++)
                if (WeaponCatalog.All[index].Id == spec.Id) return hostSettings[index];
        return LocalFor(spec);
    }

    /// <summary>
    /// Built in catalog order, so index i lines up with the lookup in For.
    /// </summary>
    internal WeaponShopSettings[] LocalSnapshot()
        => WeaponCatalog.All.Select(LocalFor).ToArray();

    /// <summary>Runs the mod's safe deferred catalog apply.</summary>
    internal void RequestApply() => changed();

    internal bool SetHostSettings(WeaponShopSettings[]? values)
    {
        // The check compares against the catalog's length, not a fixed count of three.
        if (values is not null && values.Length != WeaponCatalog.All.Length)
            throw new ArgumentException("A host snapshot must contain all three guns.", nameof(values));
        // Returns false when both are null or the arrays are equal element by element, so an
        // identical snapshot fires no callback.
        if (hostSettings is null && values is null || hostSettings is not null && values is not null && hostSettings.SequenceEqual(values))
            return false;
        // Copies the array, so later edits to the caller's array do not change the active
        // settings.
        hostSettings = values?.ToArray();
        changed();
        return true;
    }

    /// <summary>
    /// The three known ids map to their preference entries; any other spec gets its own catalog
    /// defaults, normalized.
    /// </summary>
    WeaponShopSettings LocalFor(WeaponSpec spec) => spec.Id switch
    {
        "eg_auto_pistol" => automaticPistol.Value,
        "eg_m4" => m4.Value,
        "eg_sniper" => sniper.Value,
        _ => ArsenalSettingsPolicy.Normalize((ArsenalUnlockRank)spec.Rank, spec.Tier, spec.Price, spec.AmmoPrice, Defaults(spec))
    };

    internal void Save()
    {
        if (!disposed) category.SaveToFile(false);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (Action action in unsubscribe) action();
        unsubscribe.Clear();
    }

    void EntryChanged()
    {
        // Refresh can write corrected values, which raise this event again; the guard stops that
        // recursion. Saving and notifying wait until the guard is lifted.
        if (refreshing || disposed) return;
        refreshing = true;
        try { Refresh(); }
        finally { refreshing = false; }
        category.SaveToFile(false);
        changed();
    }

    void Refresh()
    {
        automaticPistol.Refresh();
        m4.Refresh();
        sniper.Refresh();
    }

    MelonPreferences_Entry<T> Add<T>(string key, T defaultValue, string title, string description)
    {
        MelonPreferences_Entry<T> entry = category.CreateEntry(key, defaultValue, title, description, false, false);
        // The handler ignores the old and new values and always runs a full refresh.
        LemonAction<T, T> handler = delegate { EntryChanged(); };
        entry.OnEntryValueChanged.Subscribe(handler);
        // Captures this exact handler instance so that Dispose removes the same delegate it added.
        unsubscribe.Add(delegate { entry.OnEntryValueChanged.Unsubscribe(handler); });
        return entry;
    }

    /// <summary>
    /// Throws when the catalog has no spec for the id, which fails construction.
    /// </summary>
    static WeaponSpec FindDefaults(string id)
        => WeaponCatalog.Find(id) ?? throw new InvalidOperationException("Missing weapon settings defaults: " + id);

    static WeaponShopSettings Defaults(WeaponSpec spec)
        => new(spec.Rank, spec.Tier, spec.Price, spec.AmmoPrice);

    sealed class WeaponEntries
    {
        readonly WeaponShopSettings defaults;
        readonly MelonPreferences_Entry<ArsenalUnlockRank> rank;
        readonly MelonPreferences_Entry<int> tier;
        readonly MelonPreferences_Entry<float> price;
        readonly MelonPreferences_Entry<float> ammoPrice;

        internal WeaponShopSettings Value { get; private set; }

        internal WeaponEntries(ArsenalSettings owner, string prefix, WeaponSpec spec)
        {
            defaults = Defaults(spec);
            string title = spec.Name + ": ";
            rank = owner.Add(prefix + "UnlockRank", (ArsenalUnlockRank)spec.Rank,
                title + "unlock rank", "Street Rat through Kingpin. Applies to this gun and its matching ammunition at Stan's shop.");
            tier = owner.Add(prefix + "UnlockTier", spec.Tier,
                title + "unlock tier", "1–5 (I–V) within the chosen rank. Applies to this gun and its matching ammunition.");
            price = owner.Add(prefix + "Price", spec.Price,
                title + "gun price", "$0–$1,000,000 per gun at Stan's shop. Zero makes the gun free.");
            ammoPrice = owner.Add(prefix + "AmmoPrice", spec.AmmoPrice,
                title + "ammunition price", $"$0–$100,000 per {spec.Capacity}-round pack at Stan's shop. Zero makes ammunition free.");
        }

        /// <summary>
        /// Writes back only the fields that differ, so an in-range entry raises no change event.
        /// For example, a stored tier of 9 becomes 5, and only the tier entry is rewritten.
        /// </summary>
        internal void Refresh()
        {
            WeaponShopSettings normalized = ArsenalSettingsPolicy.Normalize(rank.Value, tier.Value, price.Value, ammoPrice.Value, defaults);
            if ((int)rank.Value != normalized.Rank) rank.Value = (ArsenalUnlockRank)normalized.Rank;
            if (tier.Value != normalized.Tier) tier.Value = normalized.Tier;
            if (price.Value != normalized.Price) price.Value = normalized.Price;
            if (ammoPrice.Value != normalized.AmmoPrice) ammoPrice.Value = normalized.AmmoPrice;
            Value = normalized;
        }
    }
}

internal readonly record struct WeaponShopSettings(int Rank, int Tier, float Price, float AmmoPrice);

internal static class ArsenalSettingsPolicy
{
    internal const float MaximumWeaponPrice = 1_000_000f;
    internal const float MaximumAmmoPrice = 100_000f;

    /// <summary>
    /// Rank is clamped to 0–10 and tier to 1–5. A price outside its range is clamped: -10 becomes
    /// 0, and 2,000,000 becomes 1,000,000 for a gun. A NaN or infinite price is replaced by the
    /// default before clamping.
    /// </summary>
    internal static WeaponShopSettings Normalize(
        ArsenalUnlockRank rank, int tier, float price, float ammoPrice, WeaponShopSettings defaults)
        => new(
            Math.Clamp((int)rank, 0, 10),
            Math.Clamp(tier, 1, 5),
            Price(price, defaults.Price, MaximumWeaponPrice),
            Price(ammoPrice, defaults.AmmoPrice, MaximumAmmoPrice));

    static float Price(float value, float fallback, float maximum)
        => Math.Clamp(float.IsFinite(value) ? value : fallback, 0f, maximum);
}
