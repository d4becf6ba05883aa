/*
 * Shows arsenal weapons on player avatars by intercepting Avatar.SetEquippable through Harmony.
 * Arsenal weapons travel as asset paths made of PathPrefix plus a catalog ID. The prefix swaps
 * such a path for a real game asset the avatar can load. The postfix hides that asset's renderers,
 * builds the arsenal model in its place and tunes the ranged-weapon fields from the WeaponSpec.
 * The replay methods resend held weapons over the network, and the destroy prefix drops per-avatar
 * animation and hand-pose data.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace ScheduleIEndgameArsenal;

internal static class AvatarWeapons
{
    /// <summary>
    /// The text after this prefix is the ID looked up in WeaponCatalog.
    /// </summary>
    public const string PathPrefix = "EndgameArsenal/";

    /// <summary>
    /// Requires the local player to be spawned and to report IsServer. Each listed player that also
    /// reports IsServer, is spawned and holds an arsenal path with a known catalog ID has that path
    /// broadcast again.
    /// </summary>
    internal static void ReplayHeldWeapons()
    {
        var localPlayer = Player.Local;
        if (localPlayer == null || !localPlayer.IsServer || !localPlayer.IsSpawned || Player.PlayerList == null) return;
        var players = Player.PlayerList.GetEnumerator();
        while (players.MoveNext())
        {
            var player = players.Current;
            if (player == null || !player.IsServer || !player.IsSpawned) continue;
            var assetPath = player.Avatar?.CurrentEquippable?.AssetPath;
            if (string.IsNullOrEmpty(assetPath) || !assetPath.StartsWith(PathPrefix, System.StringComparison.Ordinal)) continue;
            if (WeaponCatalog.Find(assetPath.Substring(PathPrefix.Length)) == null) continue;
            player.SetEquippable_Networked(assetPath);
        }
    }

    /// <summary>
    /// Sends the arsenal path of the locally equipped weapon from the owning client. Nothing is
    /// sent when the equippable is not a ranged weapon or GetSpec returns null.
    /// </summary>
    internal static void ReplayLocalWeapon()
    {
        var localPlayer = Player.Local;
        if (localPlayer == null || !localPlayer.IsOwner || !localPlayer.IsSpawned) return;
        var weapon = WeaponBehavior.GetSpec(PlayerSingleton<PlayerInventory>.Instance?.Equippable?.TryCast<Equippable_RangedWeapon>());
        if (weapon == null) return;
        localPlayer.SendEquippable_Networked(PathPrefix + weapon.Id);
        RemoteWeaponAnimations.RefreshLocalReload();
    }

    public static void Initialize(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(Avatar), nameof(Avatar.SetEquippable)),
            prefix: new HarmonyMethod(typeof(AvatarWeapons), nameof(BeforeSet)),
            postfix: new HarmonyMethod(typeof(AvatarWeapons), nameof(AfterSet)));
        harmony.Patch(
            AccessTools.Method(typeof(Player), nameof(Player.OnDestroy)),
            prefix: new HarmonyMethod(typeof(AvatarWeapons), nameof(BeforePlayerDestroy)));
    }

    /// <summary>
    /// The try/catch means a failing cleanup only logs a warning and does not throw out of the
    /// prefix into the game's own OnDestroy.
    /// </summary>
    private static void BeforePlayerDestroy(Player __instance)
    {
        try
        {
            var avatar = __instance.Avatar;
            RemoteWeaponAnimations.ForgetAvatar(avatar);
            HandPoses.ClearAvatar(avatar);
        }
        catch (System.Exception exception)
        {
            MelonLogger.Warning("Co-op held weapon cleanup could not finish: " + exception.Message);
        }
    }

    /// <summary>
    /// Clears animation and pose bindings before every equip change, including changes that are not
    /// arsenal weapons. For arsenal paths it substitutes a loadable game asset and hands the spec
    /// to AfterSet through __state. When the ID is unknown or registration yields no base asset
    /// path, the path is left unchanged and __state stays null.
    /// </summary>
    private static void BeforeSet(Avatar __instance, ref string? assetPath, out WeaponSpec? __state)
    {
        RemoteWeaponAnimations.Clear(__instance);
        HandPoses.ClearAvatar(__instance);
        __state = null;
        if (string.IsNullOrEmpty(assetPath) || !assetPath.StartsWith(PathPrefix, System.StringComparison.Ordinal)) return;
        var spec = WeaponCatalog.Find(assetPath.Substring(PathPrefix.Length));
        if (spec == null) return;
        RegistryAndShop.TryRegister();
        if (string.IsNullOrEmpty(RegistryAndShop.BaseAvatarAssetPath)) return;
        __state = spec;
        // Long guns use the pump shotgun avatar asset when it loads with an AvatarEquippable;
        // otherwise they fall back to the base path like the other weapons.
        if (HandPoses.IsLongGun(spec) && Resources.Load<GameObject>("Avatar/Equippables/PumpShotgun")?.GetComponent<AvatarEquippable>() != null)
        {
            assetPath = "Avatar/Equippables/PumpShotgun";
            return;
        }

        assetPath = RegistryAndShop.BaseAvatarAssetPath;
    }

    private static void AfterSet(AvatarEquippable __result, WeaponSpec? __state)
    {
        if (__state == null || __result == null) return;
        try { ApplyAppearance(__result, __state); }
        catch (System.Exception exception) { MelonLogger.Warning("Unable to create held " + __state.Name + ": " + exception.Message); }
    }

    /// <summary>
    /// When a child named with the ID plus "_OriginalModel" already exists, the game renderers and
    /// model are left alone. Stats, muzzle and bindings are still reapplied on every call.
    /// </summary>
    public static void ApplyAppearance(AvatarEquippable avatar, WeaponSpec spec)
    {
        var originalName = spec.Id + "_OriginalModel";
        if (avatar.transform.Find(originalName) == null)
        {
            // Hides all renderers of the substituted game asset, inactive ones included, before
            // the model is built, so the new model keeps its own renderers visible.
            foreach (var renderer in avatar.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            var ranged = avatar.TryCast<AvatarRangedWeapon>();
            var model = WeaponVisuals.Build(spec.Id, avatar.transform);
            if (ranged != null && ranged.MuzzlePoint != null) model.transform.rotation = ranged.MuzzlePoint.rotation;
            if (avatar.AlignmentPoint != null) model.transform.position = avatar.AlignmentPoint.position;
        }

        avatar.AssetPath = PathPrefix + spec.Id;
        var weapon = avatar.TryCast<AvatarRangedWeapon>();
        if (weapon == null) return;
        weapon.MagazineSize = spec.Capacity;
        weapon.Damage = spec.Damage;
        // The rate is the reciprocal of the interval; for example, an interval of 0.1 gives 10.
        weapon.MaxFireRate = 1f / spec.FireInterval;
        // Impact force is 2.5 times damage with a floor of 100; for example, damage 60 gives 150
        // and damage 20 gives 100.
        weapon.ImpactForce = System.Math.Max(100f, spec.Damage * 2.5f);
        var visual = avatar.transform.Find(originalName);
        if (visual == null) return;
        // The muzzle marker is created once under the model and reused afterwards. Its local
        // offset depends on the weapon ID, and any other ID gets the farthest forward offset.
        var muzzle = visual.Find("ArsenalMuzzle");
        if (muzzle == null)
        {
            muzzle = new GameObject("ArsenalMuzzle").transform;
            muzzle.SetParent(visual, false);
            muzzle.localPosition = spec.Id switch
            {
                "eg_auto_pistol" => new UnityEngine.Vector3(0f, 0.101f, 0.200f),
                "eg_m4" => new UnityEngine.Vector3(0f, 0.095f, 0.476f),
                _ => new UnityEngine.Vector3(0f, 0.097f, 0.713f),
            };
        }
        weapon.MuzzlePoint = muzzle;
        HandPoses.BindAvatar(avatar, spec, visual);
        RemoteWeaponAnimations.Bind(weapon, spec, visual);
    }
}
