/*
 * Widens the squared visibility range of NPC avatars that a fully scoped sniper is aimed at, but
 * only while Avatar.UpdateAnimationActive runs for them. PrepareShot runs before each shot and
 * stores the camera, the weapon's native pointer and its range. At most every quarter second it
 * rebuilds the target set from the NPC registry. A Harmony prefix raises a kept avatar's range for
 * that call, and RestoreRange puts the value back afterwards. Avatars that leave the set are
 * refreshed so their own range applies again.
 */
using HarmonyLib;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.NPCs;
using Il2CppInterop.Runtime.InteropTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace ScheduleIEndgameArsenal;

internal static class SniperTargets
{
    /// <summary>
    /// Margin in world units for the target's body; it is added to the weapon range in the keep
    /// test and in the widened range.
    /// </summary>
    const float BodyRadius = 2.0f;
    /// <summary>
    /// Keyed by native pointer; BeforeCull does nothing for an avatar that is not in this map.
    /// </summary>
    static readonly Dictionary<nint, Avatar> targets = new();
    static Camera scopedCamera;
    /// <summary>
    /// IntPtr.Zero means no scoped sniper is active, so BeforeCull leaves every avatar alone.
    /// </summary>
    static nint weaponPointer;
    static float range;
    static float nextRefresh;
    static int failures;

    internal static void Initialize(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Avatar), nameof(Avatar.UpdateAnimationActive)),
                     prefix: new HarmonyMethod(typeof(SniperTargets), nameof(BeforeCull)),
                     postfix: new HarmonyMethod(typeof(SniperTargets), nameof(RestoreRange)),
                     finalizer: new HarmonyMethod(typeof(SniperTargets), nameof(RestoreRange)));
    }

    internal static void Reset()
    {
        scopedCamera = null;
        weaponPointer = IntPtr.Zero;
        range = 0.0f;
        nextRefresh = 0.0f;
        // The state is cleared before refreshing. The prefix then sees weaponPointer as zero and
        // lets each former target recompute with its own range.
        var stale = targets.Values.ToArray();
        targets.Clear();
        foreach (var avatar in stale) RefreshNativeCull(avatar);
    }

    internal static void PrepareShot(Equippable_RangedWeapon weapon)
    {
        try
        {
            var camera = PlayerSingleton<PlayerCamera>.Instance?.Camera;
            // Any weapon other than the sniper, an unscoped view or a missing camera drops all
            // targets at once.
            if (WeaponBehavior.GetSpec(weapon)?.Id != "eg_sniper"
                || !SniperScope.IsFullyScoped(weapon) || camera == null)
            {
                Reset();
                return;
            }

            // This is compared before the pointer is overwritten, so switching weapons skips the
            // quarter-second wait.
            var changed = weaponPointer != weapon.Pointer;
            scopedCamera = camera;
            weaponPointer = weapon.Pointer;
            range = weapon.Range;
            // Walking every NPC is spaced out; a different weapon refreshes at once.
            if (changed || Time.time >= nextRefresh)
            {
                nextRefresh = Time.time + 0.25f;
                RefreshTargets();
            }
        }
        catch (Exception ex)
        {
            Report(ex);
            Reset();
        }
    }

    static bool ShouldKeep(Avatar avatar)
    {
        if (scopedCamera == null || avatar == null || !avatar.isActiveAndEnabled
            || avatar.MiddleSpine == null) return false;

        var cameraTransform = scopedCamera.transform;
        var toTarget = avatar.MiddleSpine.position - cameraTransform.position;
        var distance = toTarget.magnitude;
        // Cosine between the view direction and the direction to the spine. A spine at the camera
        // position counts as straight ahead, which avoids a divide by zero.
        var alignment = distance > 0.0001f
            ? Vector3.Dot(toTarget / distance, cameraTransform.forward)
            : 1.0f;
        return SniperTargetPolicy.ShouldKeepBody(true, distance, alignment,
            scopedCamera.fieldOfView, scopedCamera.aspect, range, BodyRadius);
    }

    static void RefreshTargets()
    {
        try
        {
            var selected = new Dictionary<nint, Avatar>();
            var registry = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
            if (registry != null)
            {
                var npcs = registry.GetEnumerator();
                while (npcs.MoveNext())
                {
                    var npc = npcs.Current;
                    if (npc == null || !npc.IsActive || !npc.isActiveAndEnabled) continue;
                    var avatar = npc.Avatar;
                    if (avatar != null && ShouldKeep(avatar))
                        selected[avatar.Pointer] = avatar;
                }
            }

            // The new set is stored before any refresh. Released avatars, now missing from
            // targets, recompute with their own range, and kept ones get the widened range from
            // the prefix.
            var released = targets.Where(entry => !selected.ContainsKey(entry.Key))
                                  .Select(entry => entry.Value).ToArray();
            targets.Clear();
            foreach (var entry in selected) targets[entry.Key] = entry.Value;
            foreach (var avatar in released) RefreshNativeCull(avatar);
            foreach (var avatar in targets.Values) RefreshNativeCull(avatar);
        }
        catch (Exception ex)
        {
            Report(ex);
            Reset();
        }
    }

    static void BeforeCull(Avatar __instance, out float __state)
    {
        // NaN marks "nothing changed", so RestoreRange writes nothing back.
        __state = float.NaN;
        if (weaponPointer == IntPtr.Zero
            || !targets.ContainsKey(__instance.Pointer)) return;

        try
        {
            if (!ShouldKeep(__instance)) return;
            var original = __instance._visibilityRangeSqr;
            // Example: a range of 300 gives 303, squared 91809. The value is only ever raised; a
            // non-finite, non-positive or already larger range is left alone.
            var extended = range + BodyRadius + 1.0f;
            var extendedSqr = extended * extended;
            if (!float.IsFinite(original) || original <= 0.0f
                || original >= extendedSqr) return;
            __state = original;
            __instance._visibilityRangeSqr = extendedSqr;
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    /// <summary>
    /// Registered as both postfix and finalizer, so the range is put back even if
    /// UpdateAnimationActive throws. On success it runs twice and writes the same value.
    /// </summary>
    static void RestoreRange(Avatar __instance, float __state)
    {
        if (float.IsFinite(__state) && __instance != null)
            __instance._visibilityRangeSqr = __state;
    }

    static void RefreshNativeCull(Avatar avatar)
    {
        if (avatar == null || !avatar.isActiveAndEnabled) return;
        try { avatar.UpdateAnimationActive(); }
        catch (Exception ex) { Report(ex); }
    }

    static void Report(Exception ex)
    {
        // Only the first three failures are logged, because the counter is checked before it is
        // incremented.
        if (failures++ < 3)
            MelonLoader.MelonLogger.Warning("Sniper target visibility could not refresh: "
                + ex.GetType().Name + ": " + ex.Message);
    }
}
