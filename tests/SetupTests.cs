/*
 * Drives the mod through a full game scene built by Game.Scene and checks what loading sets up:
 * preferences written to disk, the mod's Harmony patches on the ranged weapon's Fire and on
 * Registry.Awake, and a load message. It then checks the items cloned into the registry from each
 * WeaponCatalog entry, Stan's rank-locked listings, and a second scene setting up again without
 * duplicates. Unloading must remove the patches, and Game.Reload must restore them for the tests
 * that follow.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace ScheduleIEndgameArsenal.Tests;

public class SetupTests
{
    /// <summary>
    /// Patched matches against this owner id, so a patch placed by any other Harmony instance does
    /// not count as the mod's.
    /// </summary>
    const string HarmonyId = "examplemaker.schedulei.endgamearsenal";

    /// <summary>
    /// GetPatchInfo returns null for a method that was never patched; the comparison with true
    /// turns that null into false instead of throwing.
    /// </summary>
    static bool Patched(System.Reflection.MethodBase method)
        => Harmony.GetPatchInfo(method)?.Owners.Contains(HarmonyId) == true;

    [Fact]
    public void Load_saves_the_twelve_preferences_patches_the_game_and_says_so()
    {
        // Building the scene loads the mod, so by this point the preferences, patches and log line
        // should all exist.
        Game.Scene();
        var category = MelonPreferences.GetCategory("ScheduleIEndgameArsenal");
        Assert.Equal(12, category.Entries.Count);
        var file = File.ReadAllText(Path.Combine("UserData", "MelonPreferences.cfg"));
        // Each entry must appear in the saved file as its identifier followed by " = ", which
        // shows the values reached disk and were not only held in memory.
        Assert.All(category.Entries, entry => Assert.Contains(entry.Identifier + " = ", file));
        Assert.True(Patched(AccessTools.Method(typeof(Equippable_RangedWeapon), "Fire")));
        Assert.True(Patched(AccessTools.Method(typeof(Registry), "Awake")));
        Assert.Contains("[Endgame Arsenal] Endgame Arsenal 1.0.5 local test", Game.Log);
    }

    [Fact]
    public void Items_are_cloned_from_the_pistol_into_the_registry_with_models_and_stats()
    {
        // The Registry's Awake hook registers them before any frame runs.
        Game.Scene(ready: false);
        foreach (var spec in WeaponCatalog.All)
        {
            var gun = Assert.IsType<IntegerItemDefinition>(Registry.GetItem(spec.Id));
            var ammo = Assert.IsType<IntegerItemDefinition>(Registry.GetItem(spec.AmmoId));
            // Tuples keep name, default value and stack limit in one assertion; for both gun and
            // ammo the default value is the magazine capacity and the stack limit is 1.
            Assert.Equal((spec.Name, spec.Capacity, 1), (gun.Name, gun.DefaultValue, gun.StackLimit));
            Assert.Equal((spec.AmmoName, spec.Capacity, 1), (ammo.Name, ammo.DefaultValue, ammo.StackLimit));
            // The arsenal model is found by the child name spec.Id + "_OriginalModel", on the
            // stored item here and on the equippable below.
            Assert.NotNull(gun.StoredItem.transform.Find(spec.Id + "_OriginalModel"));
            var weapon = Assert.IsType<Equippable_RangedWeapon>(gun.Equippable);
            Assert.NotNull(weapon.transform.Find(spec.Id + "_OriginalModel"));
            // The native pistol is still there to animate, but only the arsenal model shows.
            Assert.All(weapon.transform.Find("M1911").GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.Equal((spec.Capacity, spec.FireInterval, spec.Damage), (weapon.MagazineSize, weapon.FireCooldown, weapon.Damage));
            // Same, not Equal: the weapon's Magazine must be the very ammo definition found in the
            // registry.
            Assert.Same(ammo, weapon.Magazine);
            // Unlike the gun's hidden pistol parts, the ammo must show at least one enabled
            // renderer, both stored and equipped.
            Assert.Contains(ammo.StoredItem.GetComponentsInChildren<Renderer>(true), r => r.enabled);
            Assert.Contains(ammo.Equippable.GetComponentsInChildren<Renderer>(true), r => r.enabled);
        }
        // A lookup of an item missing from the registry adds it back.
        Registry.Instance.ItemDictionary.Remove("eg_m4");
        Assert.Equal("M4 Rifle", Registry.GetItem("eg_m4")?.Name);
    }

    [Fact]
    public void Stan_sells_six_listings_locked_below_their_rank()
    {
        var scene = Game.Scene();
        foreach (var spec in WeaponCatalog.All)
            foreach (var (id, price) in new[] { (spec.Id, spec.Price), (spec.AmmoId, spec.AmmoPrice) })
            {
                // Every gun and every ammo row starts locked at its catalog rank, shows its
                // catalog price, and refuses to go into the cart.
                var row = scene.Row(id);
                // N0 under the invariant culture groups thousands with commas whatever the
                // machine's locale, so a price of 60000 reads "$60,000".
                Assert.Equal("$" + price.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), row.PriceLabel.text);
                Assert.Equal(new FullRank((ERank)spec.Rank, spec.Tier), row.Listing.Item.RequiredRank);
                Assert.True(row.LockedContainer.activeSelf);
                Assert.False(scene.AddToCart(id));
            }
        // RankUp returns the titles newly unlocked; reaching Baron tier 3 unlocks exactly the M4
        // and its rounds, while the sniper stays locked.
        Assert.Equal(new[] { "M4 Rifle", "M4 Rounds" }, scene.RankUp(ERank.Baron, 3));
        Assert.False(scene.Row("eg_m4").LockedContainer.activeSelf);
        Assert.True(scene.Row("eg_sniper").LockedContainer.activeSelf);
        // The && short-circuits, so Buy runs only when the M4 was accepted into the cart.
        Assert.True(scene.AddToCart("eg_m4") && scene.Buy());
        Assert.Contains(scene.Inventory.Items, item => item.ID == "eg_m4");
        Assert.Contains("[Endgame Arsenal] Stan's shop has the three endgame weapons", Game.Log);
    }

    [Fact]
    public void A_new_scene_sets_up_again_and_unloading_removes_the_patches()
    {
        Game.Scene();
        // Taking the log length first lets the slice from mark hold only what the second scene
        // logged, not the first scene's message.
        var mark = Game.Log.Length;
        var scene = Game.Scene();
        Assert.Contains("Stan's shop has the three endgame weapons", Game.Log[mark..]);
        // Six eg_ listings means the second setup replaced the shop's entries instead of adding
        // three more pairs.
        Assert.Equal(6, scene.Shop.listingUI.Count(ui => ui.Listing.Item.ID.StartsWith("eg_")));
        Assert.True(Registry.ItemExists("eg_sniper_ammo"));

        var fire = AccessTools.Method(typeof(Equippable_RangedWeapon), "Fire");
        MelonLoaderHost.Unload(Game.Mod);
        // The finally reloads the mod even when this assertion fails; otherwise the following
        // tests would run against an unpatched game.
        try { Assert.False(Patched(fire)); }
        finally { Game.Reload(); }
        // After the reload the Fire hook is back under the mod's owner id.
        Assert.True(Patched(fire));
    }
}
