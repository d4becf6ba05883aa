/*
 * Applies catalog weapon specs to native ranged weapons and reshapes their trigger handling
 * through Harmony patches. Each weapon has a TriggerState, keyed by native pointer and created on
 * first use. It tracks the last shot frame, whether a shot happened during the current trigger
 * hold, and the ballistics state. CanFire and Fire are limited by the spec's fire interval, by one
 * shot per frame, and by one shot per press for semi-automatic weapons. Automatic weapons fire
 * from the input postfix while the trigger is held. A shot counts only when ammo drops. It is then
 * recorded for ballistics, which the bullet-direction postfix samples while Fire runs.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using System;
using System.Collections.Generic;
using UnityEngine;
using static Il2CppScheduleOne.GameInput;

namespace ScheduleIEndgameArsenal;

internal static partial class WeaponBehavior
{
    /// <summary>
    /// Entries are dropped on equip and unequip, and all of them on Reset.
    /// </summary>
    static readonly Dictionary<nint, TriggerState> Triggers = new();

    public static void Initialize(Harmony harmony)
    {
        var type = typeof(Equippable_RangedWeapon);
        harmony.Patch(AccessTools.Method(type, nameof(Equippable_RangedWeapon.UpdateInput)),
                      prefix: Patch(nameof(BeforeInput)), postfix: Patch(nameof(AfterInput)));
        harmony.Patch(AccessTools.Method(type, nameof(Equippable_RangedWeapon.CanFire)),
                      postfix: Patch(nameof(AfterCanFire)));
        harmony.Patch(AccessTools.Method(type, nameof(Equippable_RangedWeapon.Fire)),
                      prefix: Patch(nameof(BeforeFire)), postfix: Patch(nameof(AfterFire)));
        harmony.Patch(AccessTools.Method(type, nameof(Equippable_RangedWeapon.GetBulletDirections)),
                      postfix: Patch(nameof(AfterBulletDirections)));
        harmony.Patch(AccessTools.Method(type, nameof(Equippable_RangedWeapon.Equip)),
                      postfix: Patch(nameof(AfterEquip)));
        harmony.Patch(AccessTools.Method(type, nameof(Equippable_RangedWeapon.Unequip)),
                      postfix: Patch(nameof(AfterUnequip)));
    }

    public static void Configure(Equippable_RangedWeapon weapon, WeaponSpec spec, StorableItemDefinition ammo)
    {
        weapon.Magazine = ammo;
        weapon.MagazineSize = spec.Capacity;
        weapon.FireCooldown = spec.FireInterval;
        weapon.Range = spec.Range;
        weapon.Damage = spec.Damage;
        // Example: damage 30 gives 75, which is raised to 100; damage 80 gives 200.
        weapon.ImpactForce = Math.Max(100.0f, spec.Damage * 2.5f);
        weapon.HeadshotMultiplier = spec.Automatic ? 2.0f : 2.5f;
        weapon.MinSpread = spec.AimSpread;
        weapon.MaxSpread = spec.HipSpread;
        weapon.AccuracyChangeDuration = spec.Automatic ? 0.35f : 0.65f;
        weapon.AccuracyDropPerShot = spec.Automatic ? 0.07f : 0.20f;
        weapon.AimDuration = spec.Automatic ? 0.25f : 0.40f;
        // Minimum and maximum are set equal, so aiming always narrows the view by the same amount.
        weapon.MinAimFOVReduction = spec.AimFov;
        weapon.MaxAimFOVReduction = spec.AimFov;
        weapon.CanReload = true;
        weapon.ReloadType = Equippable_RangedWeapon.EReloadType.Standard;
        weapon.MustBeCocked = false;
        weapon.CockedByDefault = true;
        weapon.AutoCockAfterReload = false;

        var avatar = weapon.AvatarEquippable?.TryCast<AvatarRangedWeapon>();
        if (avatar != null)
        {
            avatar.MagazineSize = spec.Capacity;
            // Shots per second. Example: an interval of 0.1 gives 10.
            avatar.MaxFireRate = 1.0f / spec.FireInterval;
            avatar.Damage = spec.Damage;
            avatar.ImpactForce = weapon.ImpactForce;
        }
    }

    public static WeaponSpec GetSpec(Equippable_RangedWeapon weapon)
    {
        if (weapon == null) return null;
        try
        {
            // The instance ID is preferred and the item definition is the fallback. Any exception
            // yields null, so every patch below treats the weapon as native.
            var id = weapon.itemInstance?.ID ?? weapon.weaponItem?.ID;
            return WeaponCatalog.Find(id);
        }
        catch
        {
            return null;
        }
    }

    public static void Reset() => Triggers.Clear();

    static HarmonyMethod Patch(string name)
        => new(typeof(WeaponBehavior), name);

    static TriggerState State(Equippable_RangedWeapon weapon)
    {
        if (!Triggers.TryGetValue(weapon.Pointer, out var state))
            Triggers[weapon.Pointer] = state = new TriggerState();
        return state;
    }

    static void BeforeInput(Equippable_RangedWeapon __instance)
    {
        var spec = GetSpec(__instance);
        if (spec == null) return;
        var state = State(__instance);
        state.Ballistics.Advance(Time.time, BallisticsTuning.For(spec.Id));
        // Parses as "not held, or newly pressed on a frame without a shot". Either case re-arms a
        // semi-automatic trigger, so one press gives one shot.
        if (!GameInput.GetButton(ButtonCode.PrimaryClick)
            || GameInput.GetButtonDown(ButtonCode.PrimaryClick)
               && state.LastShotFrame != Time.frameCount)
            state.ShotWhileHeld = false;
    }

    static void AfterInput(Equippable_RangedWeapon __instance)
    {
        var spec = GetSpec(__instance);
        if (spec == null || !spec.Automatic) return;

        var button = GameInput.GetButton(ButtonCode.PrimaryClick);
        var allowed = GameplayAllowsFire(__instance);
        if (!button || !allowed) return;

        // If native input already fired this frame, the frame check stops a second shot.
        var shotThisFrame = State(__instance).LastShotFrame == Time.frameCount;
        if (AutoFirePolicy.ShouldFire(spec.Automatic, button, allowed,
                                      __instance.CanFire(true), __instance.Ammo,
                                      shotThisFrame))
            __instance.Fire();
    }

    static void AfterCanFire(Equippable_RangedWeapon __instance, ref bool __result)
    {
        // This only tightens the native answer; it never allows a shot that the native check
        // refused.
        if (!__result) return;
        var spec = GetSpec(__instance);
        if (spec == null) return;
        var state = State(__instance);
        if (__instance.TimeSinceFire < spec.FireInterval
            || state.LastShotFrame == Time.frameCount
            || !spec.Automatic && state.ShotWhileHeld)
            __result = false;
    }

    static bool BeforeFire(Equippable_RangedWeapon __instance, out int __state)
    {
        // -1 tells AfterFire that no shot was attempted. Harmony still runs the postfix when this
        // prefix returns false and skips the native Fire.
        __state = -1;
        var spec = GetSpec(__instance);
        if (spec == null) return true;
        var state = State(__instance);
        state.Firing = false;
        if (!GameplayAllowsFire(__instance) || __instance.TimeSinceFire < spec.FireInterval
            || state.LastShotFrame == Time.frameCount
            || !spec.Automatic && state.ShotWhileHeld
            || __instance.Ammo <= 0 || !__instance.CanFire(true)) return false;

        // The sniper target set is brought up to date before the native Fire runs.
        SniperTargets.PrepareShot(__instance);
        __state = __instance.Ammo;
        state.Ballistics.Advance(Time.time, BallisticsTuning.For(spec.Id));
        // Firing limits the direction postfix to directions computed inside this Fire call.
        state.Firing = true;
        return true;
    }

    static void AfterFire(Equippable_RangedWeapon __instance, int __state)
    {
        var spec = GetSpec(__instance);
        if (spec == null) return;
        var state = State(__instance);
        state.Firing = false;
        // A shot is recorded only if ammo fell. Example: __state 10 and ammo 9 afterwards counts;
        // a blocked or empty attempt returns here.
        if (__state <= 0 || __instance.Ammo >= __state) return;

        state.LastShotFrame = Time.frameCount;
        // If the trigger is still held, a semi-automatic weapon stays blocked until release or a
        // fresh press.
        state.ShotWhileHeld = GameInput.GetButton(ButtonCode.PrimaryClick);
        state.Ballistics.RecordShot(Time.time, __instance.Aim,
                                    UnityEngine.Random.Range(-1.0f, 1.0f),
                                    BallisticsTuning.For(spec.Id));
        WeaponAnimations.ShotFired(__instance);
    }

    static void AfterBulletDirections(Equippable_RangedWeapon __instance, Il2CppStructArray<Vector3> __result)
    {
        var spec = GetSpec(__instance);
        if (spec == null || __result == null || !State(__instance).Firing) return;
        var cameraTransform = PlayerSingleton<PlayerCamera>.Instance?.Camera?.transform;
        if (cameraTransform == null) return;
        var sample = State(__instance).Ballistics.Sample(__instance.Aim,
                                                         BallisticsTuning.For(spec.Id));
        // Directions are offset in place on the native array. Each one goes to System.Numerics for
        // BallisticsMath with the camera's up vector and two random values, and comes back as a
        // Unity vector.
        Vector3 up = cameraTransform.up;
        for (var i = 0; i < __result.Length; i++)
        {
            var original = __result[i];
            var offset = BallisticsMath.OffsetDirection(
                new System.Numerics.Vector3(original.x, original.y, original.z),
                new System.Numerics.Vector3(up.x, up.y, up.z), sample,
                UnityEngine.Random.value, UnityEngine.Random.value);
            __result[i] = new Vector3(offset.X, offset.Y, offset.Z);
        }
    }

    static void AfterEquip(Equippable_RangedWeapon __instance)
    {
        // A catalog weapon starts each equip with fresh trigger and ballistics state.
        if (GetSpec(__instance) != null) Triggers.Remove(__instance.Pointer);
    }

    static void AfterUnequip(Equippable_RangedWeapon __instance)
        => Triggers.Remove(__instance.Pointer);

    sealed class TriggerState
    {
        public bool ShotWhileHeld;
        public bool Firing;
        /// <summary>
        /// -1 matches no frame, so a fresh state never blocks a shot as "already fired this frame".
        /// </summary>
        public int LastShotFrame = -1;
        public readonly BallisticsState Ballistics = new();
    }
}

internal static class AutoFirePolicy
{
    /// <summary>
    /// Every condition must hold: automatic, held, allowed, natively able, ammo above zero, and not
    /// yet fired this frame.
    /// </summary>
    public static bool ShouldFire(bool automatic, bool triggerHeld, bool gameplayAllowed,
                                  bool nativeCanFire, int ammo, bool alreadyFiredThisFrame)
        => automatic && triggerHeld && gameplayAllowed && nativeCanFire && ammo > 0
           && !alreadyFiredThisFrame;
}
