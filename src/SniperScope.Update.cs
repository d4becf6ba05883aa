using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace ScheduleIEndgameArsenal
{
    internal static partial class SniperScope
    {
        private static int updateFailures;

        public static void Update()
        {
            try
            {
                var weapon = ActiveSniper();
                if (weapon==null)
                {
                    // Only what an earlier sniper left behind needs clearing.
                    if (equippedPointer!=IntPtr.Zero || hiddenRenderers.Count>0 || overlay?.IsVisible==true)
                        ResetScopeState();
                    return;
                }
                // Another sniper starts at the default zoom with nothing hidden.
                if (weapon.Pointer!=equippedPointer)
                {
                    ResetScopeState();
                    equippedPointer=weapon.Pointer;
                }
                if (ScopeAllowsZoom(weapon)) ReadWheel();

                if (IsFullyScoped(weapon) && UpdateOverlay(true))
                {
                    // The gun would block the eyepiece. Each renderer's own visibility is kept
                    // for RestoreModel.
                    if (hiddenWeaponPointer!=weapon.Pointer)
                    {
                        foreach (var renderer in weapon.GetComponentsInChildren<Renderer>(true))
                        {
                            hiddenRenderers.Add((renderer,renderer.enabled));
                            renderer.enabled=false;
                        }
                        hiddenWeaponPointer=weapon.Pointer;
                    }
                    var camera = PlayerSingleton<PlayerCamera>.Instance;
                    camera.OverrideFOV(ScopeZoomPolicy.FieldOfView(camera.DefaultFOV,
                        ScopeZoomPolicy.Magnifications[zoomStep]),0f);
                }
                else
                {
                    UpdateOverlay(false);
                    RestoreModel();
                }
            }
            catch (Exception ex)
            {
                ResetScopeState();
                if (updateFailures++<3)
                    MelonLogger.Warning("Sniper scope could not update: "+ex.GetType().Name+": "+ex.Message);
            }
        }

        // The game reads its input inside UpdateInput, so the wheel is also read before it;
        // ReadWheel takes at most one step a frame either way.
        private static void BeforeInput(Equippable_RangedWeapon __instance)
        {
            if (WeaponBehavior.GetSpec(__instance)?.Id=="eg_sniper" && ScopeAllowsZoom(__instance))
                ReadWheel();
        }

        private static void AfterMouseScroll(ref float __result)
        {
            var weapon = ActiveSniper();
            if (weapon==null || !ScopeAllowsZoom(weapon)) return;
            ReadWheel();
            // While scoped the wheel zooms, so the hotbar must not switch items.
            __result=0f;
        }

        private static void RestoreModel()
        {
            var wasHidden = hiddenWeaponPointer!=IntPtr.Zero;
            foreach (var (renderer,wasVisible) in hiddenRenderers)
            {
                // A renderer destroyed with its weapon has nothing to give back.
                if (renderer!=null) renderer.enabled=wasVisible;
            }
            hiddenRenderers.Clear();
            hiddenWeaponPointer=IntPtr.Zero;
            // The field of view comes down with the model.
            if (!wasHidden) return;
            var camera = PlayerSingleton<PlayerCamera>.Instance;
            if (camera!=null) camera.StopFOVOverride(0f);
        }
    }
}
