/*
 * Checks how the mod's shop preferences travel: out-of-range values are clamped, written back to
 * the file, and pushed into item ranks and prices, shop rows, the cart, the open detail panel and
 * the level unlockables. Portrait rendering is forced to fail once through a temporary Harmony
 * prefix, so the log message and the later retry can be checked. ArsenalSettingsPolicy.Normalize
 * is checked on its own for clamping and defaults, and ArsenalSettings for host values overriding
 * local ones until cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2Cpp;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace ScheduleIEndgameArsenal.Tests;

public class ShopSettingsTests
{
    /// <summary>
    /// Reads a typed preference entry from the mod's category; setting its Value is how these tests
    /// change the mod's settings.
    /// </summary>
    static MelonPreferences_Entry<T> Entry<T>(string key) => MelonPreferences.GetEntry<T>("ScheduleIEndgameArsenal", key);

    [Fact]
    public void Shop_settings_are_clamped_saved_and_applied_to_items_listings_cart_panel_and_unlocks()
    {
        var scene = Game.Scene();
        // At Kingpin tier 4 everything is unlocked under the default settings, so the M4 and the
        // sniper rounds can be carted before the change.
        scene.RankUp(ERank.Kingpin, 4);
        Assert.True(scene.AddToCart("eg_m4") && scene.AddToCart("eg_sniper_ammo"));
        // The panel is left open on the sniper so its price label can be seen updating while open.
        scene.Shop.DetailPanel.Open(scene.Row("eg_sniper"));
        try
        {
            // As a preferences tool would set them; the tier and the ammunition price are out of range.
            Entry<ArsenalUnlockRank>("M4UnlockRank").Value = ArsenalUnlockRank.Kingpin;
            // Tier 9 is above the maximum of 5 and 250000 is above the ammunition cap of 100000,
            // so both must come back clamped.
            Entry<int>("M4UnlockTier").Value = 9;
            Entry<float>("SniperPrice").Value = 70000f;
            Entry<float>("SniperAmmoPrice").Value = 250000f;
            // The assertions follow 1.2 s of frames, which leaves time for the mod's frame-driven
            // code to pick up the changed entries.
            scene.RunFor(1.2f);

            Assert.Equal(5, Entry<int>("M4UnlockTier").Value);
            var kingpin5 = new FullRank(ERank.Kingpin, 5);
            // The M4's rounds take the rank of their gun, so they move to Kingpin tier 5 along
            // with it.
            Assert.Equal(kingpin5, ((StorableItemDefinition)Registry.GetItem("eg_m4_ammo")).RequiredRank);
            Assert.Equal(100000f, ((StorableItemDefinition)Registry.GetItem("eg_sniper_ammo")).BasePurchasePrice);
            Assert.Equal("$70,000", scene.Row("eg_sniper").PriceLabel.text);
            // The player is still at Kingpin tier 4, one tier short of the new Kingpin 5
            // requirement, so the M4 row locks again.
            Assert.True(scene.Row("eg_m4").LockedContainer.activeSelf);
            var cart = scene.Shop.Cart;
            // The now-locked M4 leaves the cart; the sniper rounds stay, and the total shows their
            // clamped price of 100000.
            Assert.Equal(new[] { "eg_sniper_ammo" }, cart.cartEntries.Select(entry => entry.Listing.Item.ID));
            Assert.Equal(100000f, cart.Total);
            Assert.Equal("$70,000", scene.Shop.DetailPanel.PriceLabel.text);
            // The M4's unlock entry moves from the Baron 3 list to the Kingpin 5 list instead of
            // appearing in both.
            Assert.Contains(scene.LevelManager.Unlockables[kingpin5], unlock => unlock.Title == "M4 Rifle");
            Assert.DoesNotContain(scene.LevelManager.Unlockables[new FullRank(ERank.Baron, 3)], unlock => unlock.Title == "M4 Rifle");
            // The file holds the clamped values, not the raw 9 and 250000 that were set.
            var file = File.ReadAllText(Path.Combine("UserData", "MelonPreferences.cfg"));
            Assert.Contains("M4UnlockRank = Kingpin", file);
            Assert.Contains("M4UnlockTier = 5", file);
            Assert.Contains("SniperAmmoPrice = 100000", file);
        }
        finally
        {
            // The defaults are restored even on failure, since other tests expect the M4 at Baron
            // 3 and the original sniper prices.
            Entry<ArsenalUnlockRank>("M4UnlockRank").Value = ArsenalUnlockRank.Baron;
            Entry<int>("M4UnlockTier").Value = 3;
            Entry<float>("SniperPrice").Value = 60000f;
            Entry<float>("SniperAmmoPrice").Value = 1200f;
        }
    }

    /// <summary>
    /// A Harmony prefix that sets __result to null and returns false skips GenerateModelPreview
    /// entirely, so every portrait render yields no texture.
    /// </summary>
    static bool FailRender(ref Texture2D __result)
    {
        __result = null;
        return false;
    }

    [Fact]
    public void Portraits_are_rendered_for_the_six_items_and_retried_after_a_failure()
    {
        // Portraits are made once per process; forgetting them makes this scene render them again.
        var rendered = (HashSet<string>)typeof(ArsenalMod).Assembly.GetType("ScheduleIEndgameArsenal.RegistryAndShop")!
            .GetField("modelPortraits", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Clearing the set means this scene cannot skip items already rendered by an earlier test.
        rendered.Clear();
        // A separate Harmony id lets UnpatchAll remove only this prefix and leave the mod's own
        // patches in place.
        var harmony = new Harmony("tests.failing-renderer");
        harmony.Patch(AccessTools.Method(typeof(RuntimePreviewGenerator), nameof(RuntimePreviewGenerator.GenerateModelPreview)),
            prefix: new HarmonyMethod(typeof(ShopSettingsTests), nameof(FailRender)));
        var mark = Game.Log.Length;
        var scene = Game.Scene();
        // The prefix is removed right after setup, so the retry during the later frames can
        // succeed.
        harmony.UnpatchAll(harmony.Id);
        Assert.Contains("Arsenal portrait update will retry; Stan's items remain available", Game.Log[mark..]);
        // A failed render adds nothing to the set, which is what leaves every item open to the
        // retry.
        Assert.Empty(rendered);

        // Six seconds of frames covers the retry; afterwards all six ids, three guns and three
        // ammo, are in the set.
        scene.RunFor(6f);
        Assert.Equal(6, rendered.Count);
        foreach (var id in WeaponCatalog.All.SelectMany(spec => new[] { spec.Id, spec.AmmoId }))
        {
            var portrait = scene.Row(id).Icon.sprite;
            Assert.NotNull(portrait);
            Assert.Same(portrait, ((StorableItemDefinition)Registry.GetItem(id)).Icon);
            // Both name forms are accepted: for eg_m4_ammo the second form gives
            // eg_m4_ammo_ModelPortrait, and for eg_m4 the first gives eg_m4_weapon_ModelPortrait.
            Assert.Contains(portrait.texture.name, new[] { id + "_weapon_ModelPortrait", id.Replace("_ammo", "") + "_ammo_ModelPortrait" });
        }
    }

    [Fact]
    public void Normalize_clamps_and_puts_the_default_for_a_value_that_is_not_finite()
    {
        var defaults = new WeaponShopSettings(3, 2, 5000f, 100f);
        // Upper bounds: rank 14 clamps to 10, tier 9 to 5, price 2e6 to 1,000,000 and ammunition
        // price 3e5 to 100,000.
        Assert.Equal(new WeaponShopSettings(10, 5, 1_000_000f, 100_000f),
            ArsenalSettingsPolicy.Normalize((ArsenalUnlockRank)14, 9, 2e6f, 3e5f, defaults));
        // Lower bounds: rank -1 clamps to 0, tier 0 to 1, and negative prices to 0.
        Assert.Equal(new WeaponShopSettings(0, 1, 0f, 0f),
            ArsenalSettingsPolicy.Normalize((ArsenalUnlockRank)(-1), 0, -20f, -1f, defaults));
        // NaN and positive infinity are not clamped but replaced by the defaults' 5000 and 100.
        Assert.Equal(new WeaponShopSettings(3, 2, 5000f, 100f),
            ArsenalSettingsPolicy.Normalize(ArsenalUnlockRank.Hustler, 2, float.NaN, float.PositiveInfinity, defaults));
    }

    [Fact]
    public void Host_settings_win_over_local_ones_until_cleared()
    {
        // Only the loaded mod is needed here; the settings object is exercised directly, without a
        // scene.
        Game.EnsureLoaded();
        var notified = 0;
        // The callback counts change notifications, and using disposes the settings at the end of
        // the method.
        using var settings = new ArsenalSettings(() => notified++);
        var m4 = WeaponCatalog.Find("eg_m4");
        var local = settings.For(m4);
        var host = new[] { new WeaponShopSettings(1, 1, 10f, 1f), new WeaponShopSettings(2, 2, 20f, 2f), new WeaponShopSettings(3, 3, 30f, 3f) };

        // Only two entries are given for three catalog weapons, so the call is rejected with an
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => settings.SetHostSettings(host[..2]));
        Assert.True(settings.SetHostSettings(host));
        // Clearing the caller's array after the call leaves For unchanged, so the settings keep
        // their own copy.
        host[1] = default;
        // The M4 reads the second host entry, in the same order as the three-entry array.
        Assert.Equal(new WeaponShopSettings(2, 2, 20f, 2f), settings.For(m4));
        // Identical host values are reported as no change, and the count stays at 1.
        Assert.False(settings.SetHostSettings(new[] { new WeaponShopSettings(1, 1, 10f, 1f), new WeaponShopSettings(2, 2, 20f, 2f), new WeaponShopSettings(3, 3, 30f, 3f) }));
        Assert.Equal(1, notified);
        // Null clears the host values, counts as a change with its own notification, and brings
        // back the local settings.
        Assert.True(settings.SetHostSettings(null));
        Assert.Equal(local, settings.For(m4));
        Assert.Equal(2, notified);
    }
}
