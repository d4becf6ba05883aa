using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;
using UnityEngine;

namespace ScheduleIEndgameArsenal;

internal static partial class RegistryAndShop
{
    /// <summary>
    /// Keeps one Unlockable of the mod's own per arsenal item at its current RequiredRank, so the
    /// rank-up screen names it. False while there is no LevelManager.
    /// </summary>
    private static bool RegisterUnlocks()
    {
        var manager = Singleton<LevelManager>.Instance;
        if (manager == null || manager.Unlockables == null) return false;
        // A different LevelManager holds none of the unlocks recorded for the old one.
        if (manager.Pointer != unlockManagerPointer)
        {
            ownedUnlocks.Clear();
            unlockManagerPointer = manager.Pointer;
        }
        foreach (var spec in WeaponCatalog.All)
            foreach (var id in new[] { spec.Id, spec.AmmoId })
            {
                var definition = definitions[id];
                var rank = definition.RequiredRank;
                if (ownedUnlocks.TryGetValue(id, out var owned))
                {
                    if (owned.Rank.Equals(rank) && ContainsUnlock(manager, rank, owned.Unlockable)) continue;
                    // The rank changed through the settings, so the old rank stops naming it.
                    RemoveOwnedUnlock(manager, owned.Rank, owned.Unlockable);
                }
                var unlock = new Unlockable(rank, definition.Name, definition.Icon);
                if (!manager.Unlockables.ContainsKey(rank)) manager.Unlockables.Add(rank, new List<Unlockable>());
                manager.Unlockables[rank].Add(unlock);
                ownedUnlocks[id] = (rank, unlock);
            }
        return true;
    }

    /// <summary>
    /// Renders a portrait for every definition that has none yet and shows it wherever the item
    /// already shows. Throws when a render fails; the callers report it and retry.
    /// </summary>
    private static void RefreshModelPortraits()
    {
        if (PortraitsComplete || Time.unscaledTime < nextPortraitAttempt) return;
        var shop = FindStanShop();
        foreach (var spec in WeaponCatalog.All)
            foreach (var (id, ammo) in new[] { (spec.Id, false), (spec.AmmoId, true) })
            {
                if (modelPortraits.Contains(id) || !definitions.TryGetValue(id, out var definition)) continue;
                Sprite portrait;
                try { portrait = ModelIcons.Render(spec.Id, ammo); }
                catch
                {
                    // A failed render waits a few seconds, so a broken renderer is not hit every pass.
                    nextPortraitAttempt = Time.unscaledTime + 5f;
                    throw;
                }
                definition.Icon = portrait;
                if (shop?.listingUI != null)
                    foreach (var ui in shop.listingUI)
                        if (ui?.Listing?.Item != null && ui.Listing.Item.ID == id && ui.Icon != null) ui.Icon.sprite = portrait;
                if (ownedUnlocks.TryGetValue(id, out var owned)) owned.Unlockable.Icon = portrait;
                modelPortraits.Add(id);
            }
    }
}
