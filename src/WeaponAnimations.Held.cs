using Il2CppScheduleOne.Equipping;
using System;
using UnityEngine;

namespace ScheduleIEndgameArsenal;

internal static partial class WeaponAnimations
{
    /// <summary>
    /// Marks where the native parts rest on the cloned gun, so every held copy carries the markers
    /// that its PartGroups measure from.
    /// </summary>
    internal static void PreparePrototype(Equippable_RangedWeapon weapon, WeaponSpec spec)
    {
        CaptureRest(weapon.transform, MagazinePath, MagazineRest);
        if (spec.Id == "eg_auto_pistol") CaptureRest(weapon.transform, SlidePath, SlideRest);
    }

    internal static void ShotFired(Equippable_RangedWeapon weapon)
    {
        if (held == null || held.Weapon.Pointer != weapon.Pointer) return;
        held.ShotActive = true;
        if (fireState != null) fireState.speed = held.FireSpeed;
    }

    static void AfterViewmodelLateUpdate()
    {
        if (held == null) return;
        try
        {
            if (!held.IsAlive()) Clear();
            else held.Apply();
        }
        catch (Exception ex)
        {
            Clear();
            Warn(ex);
        }
    }

    sealed partial class HeldState
    {
        internal HeldState(Equippable_RangedWeapon weapon, WeaponSpec spec)
        {
            Weapon = weapon;
            var model = weapon.transform.Find(spec.Id + "_OriginalModel")
                ?? throw new InvalidOperationException("Arsenal weapon model is missing: " + spec.Id);
            magazine = new PartGroup(weapon.transform, model, MagazinePath, MagazineRest, WeaponVisuals.MagazineParts(spec.Id));
            if (spec.Id == "eg_auto_pistol")
                slide = new PartGroup(weapon.transform, model, SlidePath, SlideRest, WeaponVisuals.SlideParts());

            // The native clip is sped up, never slowed, so that it ends within one fire interval.
            var length = weapon.transform.Find("M1911")?.GetComponent<Animation>()?[FireClip]?.length;
            FireSpeed = length.HasValue ? Math.Max(1.0f, length.Value / spec.FireInterval) : 1.0f;
            fireDuration = length.HasValue ? length.Value / FireSpeed : spec.FireInterval;
        }
    }
}
