/*
 * Moves the visible parts of an equipped arsenal weapon to follow native transforms inside the
 * M1911 model. AfterEquip builds a HeldState for catalog weapons. For the automatic pistol it also
 * keeps the fire clip's AnimationState and its original speed. Clear restores that speed and every
 * moved part on re-equip, on unequip and on Reset. Each PartGroup measures how far a native source
 * transform has moved from a rest marker beside it. It then shifts its visible parts by the same
 * offset in the model's space. HeldState moves the magazine during reloads and the slide during
 * reloads or a recent shot, and restores each otherwise.
 */
using HarmonyLib;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using System;
using UnityEngine;

namespace ScheduleIEndgameArsenal;

internal static partial class WeaponAnimations
{
    const string FireClip = "M1911 Fire";
    /// <summary>
    /// Transforms under the weapon root whose motion is measured. The rest markers are siblings of
    /// these, created by CaptureRest and found by PartGroup under the same parent.
    /// </summary>
    const string MagazinePath = "M1911/Magazine";
    const string SlidePath = "M1911/1911/Slide";
    const string MagazineRest = "ArsenalMagazineRest";
    const string SlideRest = "ArsenalSlideRest";

    static AnimationState fireState;
    static float originalFireSpeed;
    static HeldState held;
    static int failures;

    public static void Initialize(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Equippable_RangedWeapon), nameof(Equippable_RangedWeapon.Equip)),
                      postfix: Patch(nameof(AfterEquip)));
        harmony.Patch(AccessTools.Method(typeof(Equippable_RangedWeapon), nameof(Equippable_RangedWeapon.Unequip)),
                      prefix: Patch(nameof(BeforeUnequip)));
        harmony.Patch(AccessTools.Method(typeof(ViewmodelAvatar), nameof(ViewmodelAvatar.LateUpdate)),
                      postfix: Patch(nameof(AfterViewmodelLateUpdate)));
    }

    static HarmonyMethod Patch(string name) => new(typeof(WeaponAnimations), name);

    /// <summary>
    /// Stores a part's current local pose in a sibling marker, reusing one that already exists. A
    /// missing part or parent throws instead of silently leaving no marker.
    /// </summary>
    static void CaptureRest(Transform root, string path, string name)
    {
        var source = root.Find(path);
        if (source == null || source.parent == null)
            throw new InvalidOperationException("Native animation part is missing: " + path);

        var rest = source.parent.Find(name);
        if (rest == null)
        {
            rest = new GameObject(name).transform;
            rest.SetParent(source.parent, false);
        }
        rest.localPosition = source.localPosition;
        rest.localRotation = source.localRotation;
        rest.localScale = Vector3.one;
    }

    static void AfterEquip(Equippable_RangedWeapon __instance)
    {
        // Clearing first restores whatever the previous weapon moved, even when the new weapon is
        // not in the catalog.
        Clear();
        var spec = WeaponBehavior.GetSpec(__instance);
        if (spec == null) return;

        try
        {
            held = new HeldState(__instance, spec);

            if (spec.Id == "eg_auto_pistol")
            {
                var model = __instance.transform.Find("M1911");
                // Animation's string indexer returns the clip's state. Its speed is kept so Clear
                // can put it back.
                fireState = model?.GetComponent<Animation>()?[FireClip];
                if (fireState != null) originalFireSpeed = fireState.speed;
            }
        }
        catch (Exception ex)
        {
            // A partly built state is dropped, and only the first three failures are logged.
            Clear();
            Warn(ex);
        }
    }

    static void BeforeUnequip(Equippable_RangedWeapon __instance)
    {
        // Only the weapon that built the held state clears it, matched by native pointer. As a
        // prefix, this runs before the native Unequip body.
        if (held != null && held.Weapon.Pointer == __instance.Pointer) Clear();
    }

    public static void Reset()
    {
        Clear();
        // Zeroing the counter lets warnings appear again after a Reset.
        failures = 0;
    }

    static void Clear()
    {
        // held is nulled before restoring, so an exception in Restore still leaves no stale state
        // behind.
        var restore = held;
        held = null;
        try { if (fireState != null) fireState.speed = originalFireSpeed; }
        catch { /* The weapon model may already have been destroyed. */ }
        fireState = null;
        restore?.Restore();
    }

    static void Warn(Exception ex)
    {
        // Counts 0, 1 and 2 log; later failures stay silent until Reset.
        if (failures++ >= 3) return;
        MelonLogger.Warning("Weapon part animation could not update: "
            + ex.GetType().Name + ": " + ex.Message);
    }

    sealed partial class HeldState
    {
        internal readonly Equippable_RangedWeapon Weapon;
        readonly PartGroup magazine;
        readonly PartGroup slide;
        readonly float fireDuration;
        internal readonly float FireSpeed;
        /// <summary>
        /// Apply keeps this true only while TimeSinceFire stays under fireDuration. Once cleared,
        /// it stays false until it is set again.
        /// </summary>
        internal bool ShotActive;

        /// <summary>
        /// The slide group is optional and may be null, while the magazine group is required.
        /// </summary>
        internal bool IsAlive()
            => magazine.IsAlive() && (slide == null || slide.IsAlive());

        internal void Apply()
        {
            if (Weapon.IsReloading) magazine.Apply();
            else magazine.Restore();

            if (slide == null) return;
            // Example: with fireDuration 0.2, the slide follows the native slide for 0.2 s after a
            // shot and then snaps back to its captured position.
            ShotActive &= Weapon.TimeSinceFire < fireDuration;
            if (Weapon.IsReloading || ShotActive) slide.Apply();
            else slide.Restore();
        }

        internal void Restore()
        {
            magazine.Restore();
            slide?.Restore();
        }
    }

    sealed class PartGroup
    {
        /// <summary>
        /// source moves with the native animation, and rest holds its rest pose. parts are the
        /// visible transforms that get moved.
        /// </summary>
        readonly Transform source, rest, sourceParent, model;
        readonly Transform[] parts;
        readonly Vector3[] positions;
        bool displaced;

        internal PartGroup(Transform root, Transform model, string path,
                           string restName, string[] names)
        {
            this.model = model;
            source = root.Find(path)
                ?? throw new InvalidOperationException("Native animation part is missing: " + path);
            sourceParent = source.parent
                ?? throw new InvalidOperationException("Native part has no parent.");
            rest = sourceParent.Find(restName)
                ?? throw new InvalidOperationException("Native animation rest marker is missing.");
            parts = new Transform[names.Length];
            // Local positions captured here are the base for every Apply and Restore, so the group
            // must be built while the parts are at rest.
            positions = new Vector3[names.Length];
            for (var i = 0; i < names.Length; i++)
            {
                parts[i] = model.Find(names[i])
                    ?? throw new InvalidOperationException("Visible animation part is missing: " + names[i]);
                positions[i] = parts[i].localPosition;
            }
        }

        internal bool IsAlive()
            => source != null && sourceParent != null && rest != null && model != null;

        internal void Apply()
        {
            // The source's offset from its marker is in parent space. It goes to world space and
            // then into model space. Example: with identity transforms, a source at z -0.02 and a
            // marker at z 0 move every part 0.02 back along z.
            var delta = model.InverseTransformVector(
                sourceParent.TransformVector(source.localPosition - rest.localPosition));
            // This flag lets Restore skip work when nothing has moved.
            displaced = true;
            for (var i = 0; i < parts.Length; i++) parts[i].localPosition = positions[i] + delta;
        }

        internal void Restore()
        {
            if (!displaced) return;
            displaced = false;
            for (var i = 0; i < parts.Length; i++)
            {
                // Each part has its own catch, so one destroyed part does not stop the others from
                // being restored.
                try { if (parts[i] != null) parts[i].localPosition = positions[i]; }
                catch { /* Restore during native weapon teardown. */ }
            }
        }
    }
}
