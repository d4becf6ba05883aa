/*
 * Tracks the sniper's scope while aiming. It decides which equipped weapon counts as the sniper,
 * when the scope is fully raised, and the wheel-driven zoom step. It also manages a screen overlay
 * that is created lazily, retried after failures and hidden whenever it should not show. Reset
 * tears everything down, while ResetScopeState returns zoom to the default step and hides the
 * overlay without disposing it. SniperTargetPolicy separately decides whether a body at a given
 * distance and angle lies within the scoped view.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace ScheduleIEndgameArsenal
{
    // Eyepiece overlay, zoom steps and model hiding for the sniper while
    // aiming down its sights.
    internal static partial class SniperScope
    {
        private static ScopeOverlay overlay;
        /// <summary>
        /// Unscaled time before which UpdateOverlay will not try again after a failure.
        /// </summary>
        private static float nextOverlayAttempt;
        /// <summary>
        /// Consecutive overlay failures: only the first three are logged, and a success resets the
        /// count.
        /// </summary>
        private static int overlayFailures;
        private static readonly List<(Renderer Renderer,bool WasVisible)> hiddenRenderers = new();
        private static IntPtr hiddenWeaponPointer;
        private static IntPtr equippedPointer;
        /// <summary>
        /// Index into ScopeZoomPolicy.Magnifications, starting at the 4x step.
        /// </summary>
        private static int zoomStep = ScopeZoomPolicy.DefaultStep;
        /// <summary>
        /// Frame of the last wheel step, so at most one step is taken per frame.
        /// </summary>
        private static int lastWheelFrame = -1;

        /// <summary>
        /// Installs BeforeInput as a prefix on UpdateInput, and AfterMouseScroll as a postfix on
        /// the MouseScrollDelta getter.
        /// </summary>
        public static void Initialize(HarmonyLib.Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Equippable_RangedWeapon),
                "UpdateInput"),
                prefix: new HarmonyMethod(typeof(SniperScope),nameof(BeforeInput)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(GameInput),
                "MouseScrollDelta"),
                postfix: new HarmonyMethod(typeof(SniperScope),
                    nameof(AfterMouseScroll)));
        }

        public static void Reset()
        {
            ResetScopeState();
            // Unlike ResetScopeState, this also disposes the overlay and clears the retry delay
            // and failure count, so the next UpdateOverlay builds a new one at once.
            overlay?.Dispose();
            overlay = null;
            nextOverlayAttempt = 0;
            overlayFailures = 0;
        }

        private static void ResetScopeState()
        {
            SniperTargets.Reset();
            zoomStep = ScopeZoomPolicy.DefaultStep;
            lastWheelFrame = -1;
            equippedPointer = IntPtr.Zero;
            RestoreModel();
            overlay?.Hide();
        }

        private static Equippable_RangedWeapon ActiveSniper()
        {
            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            // TryCast yields null when the item is not a ranged weapon, so both that case and a
            // non-sniper spec return null.
            Equippable_RangedWeapon weapon = inventory?.Equippable?.TryCast<Equippable_RangedWeapon>();
            if (weapon==null) return null;
            return WeaponBehavior.GetSpec(weapon)?.Id=="eg_sniper" ? weapon : null;
        }

        // Do not include state_Aiming: it is a visible animation/weapon-position
        // flag, not a reliable input state while an eyepiece is being torn down,
        // and can spuriously leave the reticle on after simple input release.
        private static bool ScopeAllowsZoom(Equippable_RangedWeapon weapon)
        {
            // All three must hold at once: gameplay allows firing, aiming has started, and the
            // secondary button is held now.
            return WeaponBehavior.GameplayAllowsFire(weapon) && weapon.aimStarted
                   && GameInput.GetButton(GameInput.ButtonCode.SecondaryClick);
        }

        internal static bool IsFullyScoped(Equippable_RangedWeapon weapon)
        {
            // Require the aim transition to finish before the scope counts
            // as fully up.
            return weapon.Aim>=.98f
                   && ScopeAllowsZoom(weapon);
        }

        private static void ReadWheel()
        {
            // A second call in the same frame after a step is ignored. A zero wheel records
            // nothing, so a later call that frame can still step.
            if (lastWheelFrame==Time.frameCount) return;
            var wheel = GameInput.MouseWheelAxis.y;
            if (wheel==0) return;
            lastWheelFrame=Time.frameCount;
            // A positive wheel moves toward higher magnification: from 4x, one notch up gives 6x.
            zoomStep=ScopeZoomPolicy.Step(zoomStep,wheel);
        }

        private static bool UpdateOverlay(bool visible)
        {
            if (!visible)
            {
                overlay?.Hide();
                return false;
            }
            if (Screen.width<=0 || Screen.height<=0)
            {
                overlay?.Hide();
                return false;
            }
            // During the five-second back-off this returns false without touching the overlay,
            // which the failure path has already disposed.
            if (Time.unscaledTime<nextOverlayAttempt) return false;
            try
            {
                // A missing or no longer alive overlay is replaced by a fresh one before showing.
                if (overlay==null || !overlay.IsAlive)
                {
                    overlay?.Dispose();
                    overlay=new ScopeOverlay();
                }
                overlay.Show(ScopeZoomPolicy.Magnifications[zoomStep]);
                overlayFailures=0;
                // Returns what the overlay reports, rather than assuming Show made it visible.
                return overlay.IsVisible;
            }
            catch (Exception ex)
            {
                overlay?.Dispose();
                overlay=null;
                nextOverlayAttempt=Time.unscaledTime+5;
                // Post-increment means counts 0, 1 and 2 log: at most three warnings until a
                // success.
                if (overlayFailures++<3)
                    MelonLogger.Warning("Sniper eyepiece UI will retry: "+ex.GetType().Name+": "+ex.Message);
                return false;
            }
        }
    }

    internal static class SniperTargetPolicy
    {
        /// <summary>
        /// Returns false for an unscoped view, any non-finite or out-of-range input, a body behind
        /// the camera (forwardDot at or below 0), or one farther than range plus bodyRadius.
        /// </summary>
        internal static bool ShouldKeepBody(bool scoped,float distance,
            float forwardDot,float verticalFov,float aspect,float range,
            float bodyRadius=2f)
        {
            if (!scoped || !float.IsFinite(distance)
                || !float.IsFinite(forwardDot)
                || !float.IsFinite(verticalFov)
                || !float.IsFinite(aspect) || !float.IsFinite(range)
                || !float.IsFinite(bodyRadius)
                || distance<0f || range<=0f || bodyRadius<0f || verticalFov<=0f
                || verticalFov>=180f || aspect<=0f
                || forwardDot<=0f || forwardDot>1.00001f
                || distance>range+(double)bodyRadius) return false;

            // Angular radius of the view's diagonal, plus the body's own
            // half-angle so the body edge, not only its center, must be
            // inside the lens.
            var vertical=verticalFov*Math.PI/360.0;
            // Example: a 20° vertical view at 16:9 gives a diagonal half-angle of atan(tan 10° ×
            // 2.04), about 19.8°. A body of radius 2 at distance 100 adds about 1.1°, so
            // forwardDot must reach cos 20.9°, about 0.934.
            var horizontal=Math.Atan(Math.Tan(vertical)*Math.Sqrt(1.0+aspect
                                                                  *(double)aspect));
            var bodyAngle=Math.Atan2(bodyRadius,distance);
            var visibleAngle=Math.Min(Math.PI/2.0,horizontal+bodyAngle);
            // forwardDot is capped at 1 because values up to 1.00001 pass the checks, and the tiny
            // tolerance keeps borderline cases from flipping on rounding. visibleAngle is capped
            // at 90°, so the threshold never drops below 0.
            return Math.Min(forwardDot,1f)>=Math.Cos(visibleAngle)-.0000001;
        }
    }
}
