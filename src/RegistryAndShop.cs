/*
 * Clones the game's M1911 pistol and magazine item definitions once per catalog weapon, registers
 * the copies in the item Registry and lists them in Stan's shop. Harmony hooks on Registry.Awake
 * and on every _GetItem lookup of an arsenal ID call TryRegister, which builds missing definitions
 * under one hidden, persistent prototype root and caches them by ID. TryAddToStan and
 * ApplySettings both depend on that cache being complete. ApplySettings rewrites rank and price on
 * the cached definitions first, then refreshes the cart, listing rows and detail panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;

namespace ScheduleIEndgameArsenal;

internal static partial class RegistryAndShop
{
    /// <summary>
    /// Holds both the weapon and the magazine definition for each catalog entry, so a complete set
    /// has 2 × WeaponCatalog.All.Length entries. TryRegister and ApplySettings use that count as
    /// their completeness test.
    /// </summary>
    private static readonly Dictionary<string, IntegerItemDefinition> definitions = new(StringComparer.Ordinal);
    /// <summary>
    /// PortraitsComplete counts this set against the same two-per-weapon total.
    /// </summary>
    private static readonly HashSet<string> modelPortraits = new(StringComparer.Ordinal);
    /// <summary>
    /// Built once from the catalog, with both IDs of every spec. Ordinal comparison makes the match
    /// case-sensitive.
    /// </summary>
    private static readonly HashSet<string> itemIds = new(WeaponCatalog.All.SelectMany(spec => new[] { spec.Id, spec.AmmoId }), StringComparer.Ordinal);
    private static readonly Dictionary<string, (FullRank Rank, Il2CppScheduleOne.Levelling.Unlockable Unlockable)> ownedUnlocks = new(StringComparer.Ordinal);
    private static ArsenalSettings settings;
    private static IntPtr unlockManagerPointer;
    private static GameObject prototypes;
    /// <summary>
    /// Re-entry guard. If a call made during registration reaches _GetItem with an arsenal ID, the
    /// prefix calls TryRegister again, and this flag makes that nested call return false at once.
    /// </summary>
    private static bool registering;
    /// <summary>
    /// Limits hook warnings to the first three failures. A successful registration resets it.
    /// </summary>
    private static int hookFailures;
    private static int portraitFailures;
    private static float nextPortraitAttempt;
    /// <summary>
    /// Keeps this default until TryRegister reads a non-blank avatar path from the pistol.
    /// </summary>
    public static string BaseAvatarAssetPath { get; private set; } = "Avatar/Equippables/M1911";

    public static void BindSettings(ArsenalSettings value) => settings = value;

    /// <summary>
    /// The _GetItem prefix means a lookup of an arsenal ID made before registration has happened
    /// triggers it first, so the lookup can find the item.
    /// </summary>
    public static void Initialize(HarmonyLib.Harmony harmony)
    {
        ArsenalShopGate.Initialize(harmony);
        // Register before Registry.Awake ends so Fishnet's NetworkObject Start validation sees every item.
        harmony.Patch(
            AccessTools.Method(typeof(Registry), "Awake"),
            postfix: new HarmonyMethod(typeof(RegistryAndShop), nameof(RegistryAwake)));
        harmony.Patch(
            AccessTools.Method(typeof(Registry), "_GetItem", new[] { typeof(string), typeof(bool) }),
            prefix: new HarmonyMethod(typeof(RegistryAndShop), nameof(BeforeLookup)));
    }

    private static void RegistryAwake(Registry __instance) => RegisterFromHook(__instance);

    /// <summary>
    /// Harmony binds the arguments by name (__instance, ID), so these parameter names must match
    /// the patched method.
    /// </summary>
    private static void BeforeLookup(Registry __instance, string ID)
    {
        if (IsArsenalId(ID)) RegisterFromHook(__instance);
    }

    /// <summary>
    /// Exceptions are swallowed so that a failure cannot break the game's Awake or lookup; the next
    /// hook call simply tries again.
    /// </summary>
    private static void RegisterFromHook(Registry registry)
    {
        try
        {
            TryRegister(registry);
        }
        catch (Exception ex)
        {
            if (hookFailures++ < 3)
                MelonLogger.Warning($"Endgame Arsenal registration will retry: {ex.GetType().Name}: {ex.Message}");
        }
    }

    public static bool TryRegister() => TryRegister(Singleton<Registry>.Instance);

    /// <summary>
    /// Returns false when already registering, when there is no registry or item dictionary, or
    /// when a native template is missing. Returns true once every definition is present in the
    /// registry.
    /// </summary>
    private static bool TryRegister(Registry registry)
    {
        if (registering || registry == null || registry.ItemDictionary == null) return false;
        registering = true;
        try
        {
            // Fast path. With 3 catalog weapons, 6 cached definitions that still exist in the
            // registry return true without loading anything. If any is missing, the loop below
            // re-adds the cached objects and rebuilds only absent ones.
            if (definitions.Count == WeaponCatalog.All.Length * 2 && definitions.Values.All(def => def != null && Registry.ItemExists(def.ID))) return true;

            // Every definition is cloned from the native pistol. If it, its ranged equippable, its
            // magazine or a stored item is missing, registration waits for a later attempt.
            var pistol = Resources.Load<IntegerItemDefinition>("Weapons/M1911/M1911");
            if (pistol == null) return false;
            var equippable = pistol.Equippable?.TryCast<Equippable_RangedWeapon>();
            var ammo = equippable?.Magazine?.TryCast<IntegerItemDefinition>();
            if (equippable == null || ammo == null || pistol.StoredItem == null || ammo.StoredItem == null) return false;

            // The root is inactive, so clones parented under it stay inactive in the hierarchy.
            // DontDestroyOnLoad keeps them alive across scene loads so the cached definitions'
            // references stay valid.
            if (prototypes == null)
            {
                prototypes = new GameObject("EndgameArsenal_Prototypes");
                prototypes.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prototypes);
            }
            if (equippable.AvatarEquippable != null && !string.IsNullOrWhiteSpace(equippable.AvatarEquippable.AssetPath))
                BaseAvatarAssetPath = equippable.AvatarEquippable.AssetPath;

            foreach (var spec in WeaponCatalog.All)
            {
                // Rebuilds only when the weapon is absent or its Unity object has been destroyed,
                // which Unity's null comparison reports as null.
                if (!definitions.TryGetValue(spec.Id, out var definition) || definition == null)
                    BuildDefinitions(spec, pistol, equippable, ammo);
                // Each add is skipped when Registry.ItemExists already reports the ID, so repeated
                // calls do not duplicate entries.
                AddIfMissing(registry, definitions[spec.AmmoId]);
                AddIfMissing(registry, definitions[spec.Id]);
            }
            // Resets the warning limit so that later failures are reported again.
            hookFailures = 0;
            return true;
        }
        finally { registering = false; }
    }

    private static void AddIfMissing(Registry registry, IntegerItemDefinition definition)
    {
        if (!Registry.ItemExists(definition.ID)) registry.AddToRegistry(definition);
    }

    /// <summary>
    /// Both dictionary entries are written only at the end. An exception midway leaves this spec
    /// uncached, and the next TryRegister rebuilds it from scratch. The magazine and the gun both
    /// take spec.Capacity as their DefaultValue.
    /// </summary>
    private static void BuildDefinitions(
        WeaponSpec spec,
        IntegerItemDefinition template,
        Equippable_RangedWeapon weaponTemplate,
        IntegerItemDefinition ammoTemplate)
    {
        // Instantiate copies the definition asset, so the native magazine definition is left
        // untouched.
        var ammo = UnityEngine.Object.Instantiate(ammoTemplate);
        ConfigureDefinition(ammo, spec, ammo: true);
        ammo.DefaultValue = spec.Capacity;
        ammo.StoredItem = CloneStored(ammoTemplate.StoredItem, spec, customGunModel: false);
        if (ammoTemplate.Equippable != null)
        {
            var equippable = ClonePrototype(ammoTemplate.Equippable.gameObject, spec.AmmoId + "_Equippable");
            // Native meshes are disabled rather than removed, and the custom visuals are built on
            // the same transform.
            HideRenderers(equippable.transform);
            WeaponVisuals.BuildAmmo(spec.Id, equippable.transform);
            ammo.Equippable = equippable.GetComponent<Equippable>();
        }

        var gun = UnityEngine.Object.Instantiate(template);
        ConfigureDefinition(gun, spec, ammo: false);
        gun.DefaultValue = spec.Capacity;
        gun.StoredItem = CloneStored(template.StoredItem, spec, customGunModel: true);
        var gunEquippable = ClonePrototype(weaponTemplate.gameObject, spec.Id + "_Equippable");
        var weapon = gunEquippable.GetComponent<Equippable_RangedWeapon>();
        // This exception propagates to TryRegister's caller, for example RegisterFromHook, which
        // logs it.
        if (weapon == null) throw new InvalidOperationException("Native M1911 clone has no ranged weapon component.");
        HideRenderers(gunEquippable.transform);
        WeaponVisuals.Build(spec.Id, gunEquippable.transform);
        WeaponAnimations.PreparePrototype(weapon, spec);
        if (weaponTemplate.AvatarEquippable != null)
        {
            var avatar = ClonePrototype(weaponTemplate.AvatarEquippable.gameObject, spec.Id + "_AvatarEquippable")
                .GetComponent<AvatarEquippable>();
            // Do not make this the Avatar asset's own path: doing so makes the game reload the Avatar every time
            // the weapon is equipped. Game code adds the equippable's AssetPath key before wearing it.
            avatar.AssetPath = AvatarWeapons.PathPrefix + spec.Id;
            weapon.AvatarEquippable = avatar;
        }
        WeaponBehavior.Configure(weapon, spec, ammo);
        gun.Equippable = weapon;
        definitions[spec.AmmoId] = ammo;
        definitions[spec.Id] = gun;
    }

    private static void ConfigureDefinition(IntegerItemDefinition definition, WeaponSpec spec, bool ammo)
    {
        definition.name = ammo ? spec.AmmoId : spec.Id;
        definition.ID = ammo ? spec.AmmoId : spec.Id;
        definition.Name = ammo ? spec.AmmoName : spec.Name;
        definition.StackLimit = 1; // firearms in this mod cannot be split in inventory
        ApplyDefinitionSettings(definition, spec, ammo);
        definition.UsableInFilters = true;
        // Keeps the runtime-created definition from being unloaded by Unity's unused-asset
        // cleanup.
        definition.hideFlags = HideFlags.DontUnloadUnusedAsset;
    }

    /// <summary>
    /// Falls back to the spec's own rank, tier and prices when no settings are bound or For yields
    /// null. The gun and its magazine share one required rank but use separate prices.
    /// ApplySettings calls this again to overwrite existing definitions in place.
    /// </summary>
    private static void ApplyDefinitionSettings(IntegerItemDefinition definition, WeaponSpec spec, bool ammo)
    {
        // Rank and price are Stan's native unlock data. Adjustments here are deliberately item-only.
        var selected = settings?.For(spec) ?? new WeaponShopSettings(spec.Rank, spec.Tier, spec.Price, spec.AmmoPrice);
        var requiredRank = new FullRank { Rank = (ERank)selected.Rank, Tier = selected.Tier };
        definition.BasePurchasePrice = ammo ? selected.AmmoPrice : selected.Price;
        definition.RequiresLevelToPurchase = true;
        definition.RequiredRank = requiredRank;
        definition.Description = ammo
            ? $"A {spec.Capacity}-round magazine of ammunition for the {spec.Name}. Compatible only with this weapon."
            : $"{spec.Name}. Holds {spec.Capacity} rounds and uses {spec.AmmoName}. Available from Stan at {RankLabel(requiredRank)}.";
    }

    /// <summary>
    /// Replaces underscores in the enum name with spaces and appends a Roman numeral: rank A_B with
    /// tier 2 gives "A B II". Tier 0 leaves a trailing space, and a tier outside 0–5 throws.
    /// </summary>
    private static string RankLabel(FullRank rank) => rank.Rank.ToString().Replace('_',' ') + " " + new[] { "", "I", "II", "III", "IV", "V" }[rank.Tier];

    /// <summary>
    /// Requires prototypes to exist; TryRegister creates it before any build. SetActive(true) only
    /// sets the clone's own flag, and the clone stays inactive because of its parent.
    /// </summary>
    private static GameObject ClonePrototype(GameObject original, string name)
    {
        var clone = UnityEngine.Object.Instantiate(original, prototypes.transform, false);
        clone.name = name; clone.SetActive(true);
        return clone;
    }

    /// <summary>
    /// Throws when the clone lacks a StoredItem. The gun copy gets the weapon model and the
    /// magazine copy gets the ammo model.
    /// </summary>
    private static Il2CppScheduleOne.Storage.StoredItem CloneStored(Il2CppScheduleOne.Storage.StoredItem original, WeaponSpec spec, bool customGunModel)
    {
        var clone = ClonePrototype(original.gameObject, (customGunModel ? spec.Id : spec.AmmoId) + "_Stored");
        var item = clone.GetComponent<Il2CppScheduleOne.Storage.StoredItem>();
        if (item == null) throw new InvalidOperationException("Native item clone has no storage component.");
        HideRenderers(clone.transform);
        if (customGunModel)
            WeaponVisuals.Build(spec.Id, clone.transform);
        else
            WeaponVisuals.BuildAmmo(spec.Id, clone.transform);
        return item;
    }

    private static void HideRenderers(Transform parent)
    {
        foreach (var renderer in parent.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
    }

    internal static bool IsArsenalId(string id) => id != null && itemIds.Contains(id);

    /// <summary>
    /// Returns null before registration. A null id throws, as with any Dictionary key.
    /// </summary>
    public static StorableItemDefinition GetDefinition(string id) => definitions.TryGetValue(id, out var def) ? def : null;

    /// <summary>
    /// Returns what the first callback set. It stays false unless that callback has run by the time
    /// Complete returns.
    /// </summary>
    public static bool TryAddToStan()
    {
        if (!TryRegister()) return false;
        var shop = FindStanShop();
        if (shop == null || shop.Listings == null || shop.ListingContainer == null) return false;
        var unlocksRegistered = false;
        ShopInitialization.Complete(() =>
        {
            bool changed = false;
            foreach (var spec in WeaponCatalog.All)
            {
                // changed is true when at least one new listing was created, and only then are
                // unlock status and shown items refreshed.
                changed |= AddListing(shop, definitions[spec.Id]);
                changed |= AddListing(shop, definitions[spec.AmmoId]);
            }
            if (changed) { shop.RefreshUnlockStatus(); shop.RefreshShownItems(); }
            // Do not perform unlock reconciliation or model rendering while Stan's native listeners may still be waking.
            unlocksRegistered = RegisterUnlocks();
        }, RefreshModelPortraits, ReportPortraitFailure);
        // Caller's chat dialogue must not name an unobtainable item until the native call has succeeded.
        return unlocksRegistered;
    }

    /// <summary>
    /// FindObjectsOfTypeAll also finds inactive Stan instances. GameObject.Find, the fallback, only
    /// finds active objects named ArmsDealerInterface.
    /// </summary>
    private static ShopInterface FindStanShop()
    {
        foreach (var stan in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.NPCs.Stan>())
        {
            if (stan != null && stan.ShopInterface != null) return stan.ShopInterface;
        }
        var fallback = GameObject.Find("ArmsDealerInterface");
        return fallback == null ? null : fallback.GetComponent<ShopInterface>();
    }

    public static bool ApplySettings()
    {
        // The settings tool can close before the one-time registry/key work has happened. The next automatic
        // re-registration path must still receive the newly selected rank/price.
        if (settings == null || definitions.Count != WeaponCatalog.All.Length * 2) return false;
        // Apply every changed definition before any UI refresh. A partially-updated
        // definition snapshot is exactly what caused Stan to enumerate an unknown kind.
        foreach (var spec in WeaponCatalog.All)
        {
            ApplyDefinitionSettings(definitions[spec.Id], spec, ammo: false);
            ApplyDefinitionSettings(definitions[spec.AmmoId], spec, ammo: true);
        }
        var shop = FindStanShop();
        // A false result here comes after the definitions were already updated, so the new values
        // remain in place.
        if (shop == null || shop.Listings == null || !RegisterUnlocks()) return false;
        // A listing's unlock state is native price data, and a selected listing's price is cached in both
        // Stan's detail panel and the cart. Refresh wholly within Stan's status snapshot: never enumerate
        // Player.PricedItems or the save-backed inventory container with stale item data.
        var cart = shop.Cart;
        if (cart != null)
        {
            // Drops arsenal listings from the cart when the new rank leaves them locked. Cart
            // counts are checked first, so only present entries are removed.
            foreach (var listing in shop.Listings)
            {
                if (listing?.Item != null && IsArsenalId(listing.Item.ID) &&
                    cart.GetCartCount(listing) > 0 && !listing.Item.IsUnlocked)
                    cart.RemoveListing(listing);
            }
            if (cart.cartEntries != null)
            {
                // Remaining arsenal entries are repriced because their BasePurchasePrice may have
                // changed.
                foreach (var entry in cart.cartEntries)
                    if (entry?.Listing?.Item != null && IsArsenalId(entry.Listing.Item.ID)) entry.UpdatePrice();
            }
            // Totals and the problem state are recomputed after removals and repricing.
            cart.UpdateTotal();
            cart.UpdateProblem();
        }
        shop.RefreshUnlockStatus();
        // Only arsenal rows are redrawn; other listings keep their UI untouched.
        if (shop.listingUI != null) foreach (var ui in shop.listingUI)
        {
            if (ui?.Listing?.Item != null && IsArsenalId(ui.Listing.Item.ID))
            {
                ui.UpdatePrice();
                ui.UpdateButtons();
            }
        }
        shop.RefreshShownItems();
        var detail = shop.DetailPanel;
        // Reopens the detail panel when it is visible and showing an arsenal item, so its cached
        // price and buttons reflect the new settings.
        if (detail?.Panel != null && detail.Panel.gameObject.activeSelf &&
            detail._listingUI?.Listing?.Item != null && IsArsenalId(detail._listingUI.Listing.Item.ID))
            detail.Open(detail._listingUI);
        return true;
    }

    public static bool PortraitsComplete => modelPortraits.Count == WeaponCatalog.All.Length * 2;

    public static void RetryModelPortraits()
        => ShopInitialization.RefreshOptional(RefreshModelPortraits, ReportPortraitFailure);

    /// <summary>
    /// Only the first three failures are logged.
    /// </summary>
    private static void ReportPortraitFailure(Exception ex)
    {
        if (portraitFailures++ < 3)
            MelonLogger.Warning("Arsenal portrait update will retry; Stan's items remain available: " +
                ex.GetType().Name + ": " + ex.Message);
    }

    /// <summary>
    /// Returns true only when a new listing was created, which tells the caller that a refresh is
    /// needed.
    /// </summary>
    private static bool AddListing(ShopInterface shop, StorableItemDefinition definition)
    {
        // The shop refreshes native Listings by exactly item.ID. Duplicates can survive an unrelated UI
        // refresh and then persist into the save; adding the same ID twice is also the native ListingContainer
        // InvalidOperationException when two listings share one Id key.
        if (shop.GetListing(definition.ID) != null) return false;
        // The price comes from the definition, since OverridePrice is false. The listing has no
        // stock limit, never restocks, cannot be delivered and has no visibility condition.
        var listing = new ShopListing
        {
            name = definition.Name,
            Item = definition,
            OverridePrice = false,
            LimitedStock = false,
            DefaultStock = 0,
            RestockRate = ShopListing.ERestockRate.Never,
            CanBeDelivered = false,
            ConditionalVisibility = false,
        };
        shop.Listings.Add(listing);
        // Initialize registers the native ListingContainer listener and restores durable sales count/unlock data.
        listing.Initialize(shop);
        shop.CreateListingUI(listing);
        return true;
    }

    /// <summary>
    /// Matches on the native Pointer rather than the managed wrapper, because two wrappers may
    /// refer to the same native object.
    /// </summary>
    private static bool ContainsUnlock(LevelManager manager, FullRank rank, Il2CppScheduleOne.Levelling.Unlockable unlock)
    {
        if (!manager.Unlockables.ContainsKey(rank)) return false;
        foreach (var value in manager.Unlockables[rank])
        {
            if (value != null && value.Pointer == unlock.Pointer) return true;
        }
        return false;
    }

    /// <summary>
    /// Iterates backwards so that RemoveAt does not skip the element after a removal, which removes
    /// every matching entry.
    /// </summary>
    private static void RemoveOwnedUnlock(LevelManager manager, FullRank rank, Il2CppScheduleOne.Levelling.Unlockable unlock)
    {
        if (!manager.Unlockables.ContainsKey(rank)) return;
        var list = manager.Unlockables[rank];
        for (var i = list.Count - 1; i >= 0; i--)
        {
            if (list[i] != null && list[i].Pointer == unlock.Pointer) list.RemoveAt(i);
        }
    }
}
