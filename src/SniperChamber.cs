/*
 * Plays the pump shotgun's cocking clip shortly after each round fired from the eg_sniper, both
 * for the local first-person weapon and for other players' third-person weapons. Harmony prefixes
 * capture state before Fire or Shoot, and postfixes decide whether a round really went out and
 * call Schedule. Update starts the sound once the 0.2 s delay passes, and drops the cycle when
 * playback ends or the weapon is no longer equipped. Unequip prefixes and Reset drop cycles early
 * through Cancel, which also destroys any sound object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace ScheduleIEndgameArsenal
{
    // A deliberate extra bolt cycle after every successful rifle shot.  The
    // audio is owned by the game's spatial AudioManager.  Each weapon keeps
    // its own cycle, keyed by its native pointer.
    internal static class SniperChamber
    {
        /// <summary>
        /// Only one of LocalWeapon or AvatarWeapon is set. Sound stays null while waiting for Due;
        /// once Sound is set, the cycle lasts until End.
        /// </summary>
        private sealed class Cycle
        {
            public Equippable_RangedWeapon LocalWeapon;
            public AvatarRangedWeapon AvatarWeapon;
            public float Due;
            public AudioSourceController Sound;
            public float End;
        }

        /// <summary>
        /// One entry per weapon: a new shot on the same weapon replaces its pending or playing
        /// cycle.
        /// </summary>
        private static readonly Dictionary<IntPtr,Cycle> Cycles = new();
        // The stock pump shotgun's equipped prefab, which holds a
        // "Cock sound" child.
        private const string NativeRackPrefab =
            "Weapons/Shotty/PumpShotgun_Equipped";
        
        /// <summary>
        /// Filled by GetClip and cleared by Reset.
        /// </summary>
        private static AudioClip boltClip;
        private const float ShotDelay = .2f;
        /// <summary>
        /// Limits logging to one warning until Reset.
        /// </summary>
        private static bool reportedFailure;

        /// <summary>
        /// Fire and Shoot get prefix and postfix pairs so the pre-call ammo or shot flag reaches
        /// the postfix through __state. The Unequip prefixes cancel that weapon's cycle.
        /// </summary>
        public static void Initialize(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(Equippable_RangedWeapon),"Fire"),
                prefix: new HarmonyMethod(typeof(SniperChamber),
                    nameof(BeforeFire)),
                postfix: new HarmonyMethod(typeof(SniperChamber),
                    nameof(AfterFire)));
            harmony.Patch(AccessTools.Method(typeof(Equippable_RangedWeapon),"Unequip"),
                prefix: new HarmonyMethod(typeof(SniperChamber),
                    nameof(BeforeUnequip)));
            harmony.Patch(AccessTools.Method(typeof(AvatarRangedWeapon),"Shoot"),
                prefix: new HarmonyMethod(typeof(SniperChamber),
                    nameof(BeforeAvatarShoot)),
                postfix: new HarmonyMethod(typeof(SniperChamber),
                    nameof(AfterAvatarShoot)));
            harmony.Patch(AccessTools.Method(typeof(AvatarRangedWeapon),"Unequip"),
                prefix: new HarmonyMethod(typeof(SniperChamber),
                    nameof(BeforeAvatarUnequip)));
        }

        private static void BeforeFire(Equippable_RangedWeapon __instance,
            out int __state)
        {
            // -1 marks a non-sniper weapon, which AfterFire then never schedules.
            __state = WeaponBehavior.GetSpec(__instance)?.Id == "eg_sniper"
                ? __instance.Ammo
                : -1;
        }

        private static void AfterFire(Equippable_RangedWeapon __instance,
            int __state)
        {
            try
            {
                // Schedules only when ammo was positive before and dropped during Fire, for
                // example 5 before and 4 after. A call that consumes no round plays nothing.
                if (__state > 0 && __instance.Ammo < __state)
                    Schedule(__instance.Pointer,
                        new Cycle { LocalWeapon = __instance });
            }
            catch (Exception ex) { ReportFailure(ex); }
        }

        private static void BeforeUnequip(Equippable_RangedWeapon __instance)
            => Cancel(__instance.Pointer);

        private static void BeforeAvatarShoot(AvatarRangedWeapon __instance,
            out bool __state)
        {
            __state = false;
            try
            {
                // Local first-person rounds are already handled by the fire
                // prefix above. Only an actual replicated third-person shot of
                // our weapon queues one second bolt cycle.
                if (__instance.AssetPath != AvatarWeapons.PathPrefix + "eg_sniper") return;
                var avatar = Player.Local?.Avatar;
                if (avatar != null && __instance.avatar != null
                    && avatar.Pointer == __instance.avatar.Pointer) return;
                // Taken before Shoot runs; AfterAvatarShoot schedules only if timeSinceLastShot
                // was positive at that point.
                __state = __instance.timeSinceLastShot > 0f;
            }
            catch (Exception ex) { ReportFailure(ex); }
        }

        private static void AfterAvatarShoot(AvatarRangedWeapon __instance,
            bool __state)
        {
            try { if (__state) Schedule(__instance.Pointer,
                new Cycle { AvatarWeapon = __instance }); }
            catch (Exception ex) { ReportFailure(ex); }
        }
        private static void BeforeAvatarUnequip(AvatarRangedWeapon __instance)
            => Cancel(__instance.Pointer);

        /// <summary>
        /// Cancel first stops and destroys any sound still playing for this weapon, so rapid shots
        /// never stack bolt sounds.
        /// </summary>
        private static void Schedule(IntPtr key, Cycle cycle)
        {
            Cancel(key);
            cycle.Due = Time.time + ShotDelay;
            Cycles[key] = cycle;
        }

        public static void Update()
        {
            if (Cycles.Count == 0) return;
            // Keys are copied because Cancel removes entries while the loop runs.
            var keys = Cycles.Keys.ToArray();
            for (var i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                var cycle = Cycles[key];
                try
                {
                    // Rechecked on every pass, so switching items, unequipping or starting a
                    // reload ends the cycle, even mid-sound.
                    if (!StillEquipped(cycle)) { Cancel(key); continue; }
                    if (cycle.Sound != null)
                    {
                        if (Time.time >= cycle.End) Cancel(key);
                        continue;
                    }
                    // While Time.timeScale is zero the cycle waits. Due is unchanged, so the sound
                    // plays on the first unpaused pass after it.
                    if (Time.time < cycle.Due
                        || Time.timeScale <= 0f) continue;

                    var audioManager =
                        Singleton<Il2CppScheduleOne.Audio.AudioManager>.Instance;
                    if (audioManager == null) { Cancel(key); continue; }

                    // GetClip throws when no clip is found; the catch below then drops this cycle
                    // and logs once.
                    var clip = GetClip();
                    var owner = cycle.LocalWeapon != null
                        ? cycle.LocalWeapon.transform
                        : cycle.AvatarWeapon.transform;
                    var pitch = UnityEngine.Random.Range(.94f,1f);
                    var sound = audioManager.CreateAudioSourceController(
                        EAudioType.ThreeD,clip,.13f,
                        cycle.LocalWeapon == null);
                    cycle.Sound = sound;
                    sound.gameObject.name = "ArsenalSniperBoltSound";
                    // Parented at the weapon's origin with worldPositionStays false, so the sound
                    // follows the weapon.
                    sound.transform.SetParent(owner,false);
                    sound.transform.localPosition = Vector3.zero;
                    sound.SetLoop(false);
                    sound.SetBasePitch(pitch);

                    // Avatar shots are fully spatial, local shots are not.
                    // ApplyMixer() BEFORE Play() so the source is already
                    // routed when it starts.
                    sound.SetSpacialBlend(
                        cycle.LocalWeapon == null ? 1f : 0f);
                    sound.ApplyMixer();
                    // Sets logarithmic rolloff between 1.5 and 20 units and no Doppler; skipped
                    // when no AudioSource is present.
                    var source = sound.GetComponent<AudioSource>();
                    if (source != null)
                    {
                        source.playOnAwake = false;
                        source.dopplerLevel = 0f;
                        source.minDistance = 1.5f;
                        source.maxDistance = 20f;
                        source.rolloffMode =
                            AudioRolloffMode.Logarithmic;
                    }
                    sound.Play();
                    // A lower pitch plays the clip slower, so length is divided by pitch. A 0.5 s
                    // clip at pitch 0.94 lasts about 0.53 s; with the 0.05 s margin it ends near
                    // 0.58 s after Play.
                    cycle.End = Time.time + clip.length / pitch + .05f;
                }
                catch (Exception ex)
                {
                    // Cancelling before logging drops a failing cycle instead of retrying it every
                    // frame.
                    Cancel(key);
                    ReportFailure(ex);
                }
            }
        }

        /// <summary>
        /// For the local weapon: still active, still the inventory's equipped item by native
        /// pointer, still the sniper spec, and not reloading. For an avatar weapon: active, flagged
        /// equipped, on the sniper asset path, and still its avatar's CurrentEquippable.
        /// </summary>
        private static bool StillEquipped(Cycle cycle)
        {
            if (cycle.LocalWeapon != null)
            {
                var weapon = cycle.LocalWeapon;
                var inventory = PlayerSingleton<PlayerInventory>.Instance;
                return weapon.isActiveAndEnabled && inventory?.Equippable != null
                    && inventory.Equippable.Pointer == weapon.Pointer
                    && WeaponBehavior.GetSpec(weapon)?.Id == "eg_sniper"
                    && !weapon.IsReloading;
            }

            var avatarWeapon = cycle.AvatarWeapon;
            if (avatarWeapon == null || !avatarWeapon.isActiveAndEnabled
                || !avatarWeapon._equipped
                || avatarWeapon.AssetPath != AvatarWeapons.PathPrefix + "eg_sniper") return false;
            var equippable = avatarWeapon.avatar?.CurrentEquippable;
            // Compare the native pointers.
            return equippable != null &&
                   equippable.Pointer == avatarWeapon.Pointer;
        }

        /// <summary>
        /// Clears every cycle, the cached clip (so the next cycle looks it up again) and the
        /// one-warning latch.
        /// </summary>
        public static void Reset()
        {
            var keys = Cycles.Keys.ToArray();
            for (var i = 0; i < keys.Length; i++) Cancel(keys[i]);
            boltClip = null;
            reportedFailure = false;
        }

        private static void Cancel(IntPtr key)
        {
            // The entry is removed first; only a cycle that has already created a sound has
            // anything to stop.
            if (!Cycles.Remove(key,out var cycle) || cycle.Sound == null) return;
            // Errors from Stop or Destroy are swallowed; the cycle is already out of the
            // dictionary either way.
            try
            {
                cycle.Sound.Stop();
                UnityEngine.Object.Destroy(cycle.Sound.gameObject);
            }
            catch { }
        }

        private static void ReportFailure(Exception ex)
        {
            if (reportedFailure) return;
            reportedFailure = true;
            MelonLogger.Warning("Sniper bolt audio could not play: "
                                + ex.GetType().Name + ": " + ex.Message);
        }

        // The stock pump shotgun's equipped prefab carries its cocking
        // sound; the clip is loaded from Resources once and reused.
        private static AudioClip GetClip()
        {
            // Returns the cached clip if present. Otherwise takes the first "Cock sound" source
            // with a non-empty clip among the prefab's children, inactive ones included.
            if (boltClip != null) return boltClip;
            var rack = Resources.Load<GameObject>(NativeRackPrefab);
            if (rack != null)
                foreach (var source in rack.GetComponentsInChildren<AudioSource>(true))
                {
                    if (source.gameObject.name != "Cock sound") continue; // that prefab's SFX holder
                    var clip = source.clip;
                    if (clip == null || clip.length <= 0f) continue;
                    boltClip = clip;
                    return clip;
                }
            // Throwing rather than returning null makes Update's catch cancel the cycle and log
            // once.
            throw new InvalidOperationException(
                "The installed pump-action cocking clip could not be found.");
        }
    }
}
