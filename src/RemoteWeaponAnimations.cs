/*
 * Mirrors the local player's reloads of weapons that have a WeaponSpec onto the avatar copies of
 * those weapons that other clients see, and animates magazine and slide parts on those copies. On
 * the sending side, the Reload postfix starts a numbered reload, RefreshLocalReload resends it
 * every 0.4 seconds while Update finds it still running, and StopLocalReload sends the matching
 * end. On the receiving side, Bind attaches an ObserverState to an avatar's animation, and
 * BeforeMessage intercepts the prefixed messages and feeds them to it. The LateUpdate postfix then
 * moves the parts each frame. Sequence numbers, kept per avatar in completedSequences across
 * rebinds, make observers ignore stale or repeated messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Globalization;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace ScheduleIEndgameArsenal;

internal static class RemoteWeaponAnimations
{
    /// <summary>
    /// Full messages are prefix, spec Id, a colon and the sequence, e.g. "EA1:R+:" + id + ":7"; the
    /// receiver splits at the last colon.
    /// </summary>
    private const string ReloadStart = "EA1:R+:";
    private const string ReloadEnd = "EA1:R-:";
    /// <summary>
    /// Optional gate; when it is null, sending and receiving proceed, and only an explicit false
    /// result blocks them.
    /// </summary>
    private static Func<bool> sessionReady;
    /// <summary>
    /// A non-null value means a local reload is being mirrored; reloadingSpec and reloadDuration
    /// belong to it.
    /// </summary>
    private static Equippable_RangedWeapon reloading;
    private static WeaponSpec reloadingSpec;
    private static float reloadDuration;
    /// <summary>
    /// Time.time at which Update next resends the reload start.
    /// </summary>
    private static float nextRefresh;
    /// <summary>
    /// Only the first three failures are logged until Reset sets this back to zero.
    /// </summary>
    private static int failures;
    /// <summary>
    /// Increments once per local reload; checked makes overflow at int.MaxValue throw, which
    /// AfterReload catches and logs.
    /// </summary>
    private static int localSequence;
    /// <summary>
    /// observers is keyed by the AvatarAnimation pointer and completedSequences by the avatar
    /// pointer. The second keeps the last sequence completed, so a rebound observer still ignores
    /// stale messages.
    /// </summary>
    private static readonly Dictionary<IntPtr, ObserverState> observers = [];
    private static readonly Dictionary<IntPtr, int> completedSequences = [];

    /// <summary>
    /// The Reload prefix and postfix pair detects the start of a reload, and the Shoot finalizer
    /// restores MagazineSize even when Shoot throws.
    /// </summary>
    internal static void Initialize(Harmony harmony, Func<bool> ready = null)
    {
        sessionReady = ready;
        harmony.Patch(AccessTools.Method(typeof(Equippable_RangedWeapon), "Reload"),
            Patch(nameof(BeforeReload)), Patch(nameof(AfterReload)));
        harmony.Patch(AccessTools.Method(typeof(Equippable_RangedWeapon), "Unequip"),
            Patch(nameof(BeforeUnequip)));
        harmony.Patch(AccessTools.Method(typeof(AvatarRangedWeapon), "Shoot"),
            Patch(nameof(BeforeShoot)), Patch(nameof(AfterShoot)), null, Patch(nameof(RestoreMagazineSize)));
        harmony.Patch(AccessTools.Method(typeof(AvatarRangedWeapon), "ReceiveMessage"),
            Patch(nameof(BeforeMessage)));
        harmony.Patch(AccessTools.Method(typeof(AvatarRangedWeapon), "Unequip"),
            Patch(nameof(BeforeAvatarUnequip)));
        harmony.Patch(AccessTools.Method(typeof(AvatarAnimation), "LateUpdate"), null, Patch(nameof(AfterAvatarLateUpdate)));
    }

    private static HarmonyMethod Patch(string name)
    {
        return new HarmonyMethod(typeof(RemoteWeaponAnimations), name);
    }

    /// <summary>
    /// Only avatars with an Animation that sit under a Player get an observer. Clearing first
    /// restores the old observer's parts and records its sequence, which seeds the new observer so
    /// it still rejects older messages. Ammo starts full at the spec capacity.
    /// </summary>
    internal static void Bind(AvatarRangedWeapon weapon, WeaponSpec spec, Transform model)
    {
        Avatar avatar = weapon.avatar;
        if (avatar?.Animation == null || weapon.GetComponentInParent<Player>() == null) return;
        Clear(avatar);
        weapon.currentAmmo = spec.Capacity;
        completedSequences.TryGetValue(avatar.Pointer, out int sequence);
        observers[avatar.Animation.Pointer] = new ObserverState(weapon, spec, model, sequence);
    }

    /// <summary>
    /// Stores Completed rather than Sequence, so a reload still running is accepted again after a
    /// rebind.
    /// </summary>
    internal static void Clear(Avatar avatar)
    {
        if (avatar?.Animation != null && observers.Remove(avatar.Animation.Pointer, out ObserverState observer))
        {
            completedSequences[observer.AvatarPointer] = observer.Completed;
            observer.Restore();
        }
    }

    /// <summary>
    /// Removes every observer of this avatar under any animation key and drops its sequence
    /// history, so the next Bind starts from zero.
    /// </summary>
    internal static void ForgetAvatar(Avatar avatar)
    {
        if (avatar == null) return;
        IntPtr pointer = avatar.Pointer;
        foreach (var entry in observers.Where(entry => entry.Value.AvatarPointer == pointer).ToArray())
        {
            observers.Remove(entry.Key);
            entry.Value.Restore();
        }
        completedSequences.Remove(pointer);
    }

    private static void BeforeAvatarUnequip(AvatarRangedWeapon __instance)
    {
        Clear(__instance.avatar);
    }

    /// <summary>
    /// Records whether the weapon was already reloading, so AfterReload reacts only when a call
    /// turns reloading on.
    /// </summary>
    private static void BeforeReload(Equippable_RangedWeapon __instance, out bool __state)
    {
        __state = __instance.IsReloading;
    }

    private static void AfterReload(Equippable_RangedWeapon __instance, bool __state)
    {
        if (__state || !__instance.IsReloading) return;
        WeaponSpec spec = WeaponBehavior.GetSpec(__instance);
        if (spec == null || !IsCurrentLocal(__instance)) return;
        try
        {
            // Ends any earlier mirrored reload with an end message before the new sequence number
            // is taken.
            StopLocalReload(true);
            reloading = __instance;
            reloadingSpec = spec;
            checked { localSequence++; }
            // E.g. ReloadStartTime 0.5 plus ReloadEndTime 1.2 gives 1.7 seconds. Math.Clamp passes
            // NaN through unchanged, so the next line replaces a non-finite result with 1.65.
            reloadDuration = Math.Clamp(__instance.ReloadStartTime + __instance.ReloadEndTime, .1f, 15f);
            if (!float.IsFinite(reloadDuration)) reloadDuration = 1.65f;
            RefreshLocalReload();
        }
        catch (Exception ex) { Warn(ex); }
    }

    /// <summary>
    /// Sends the end message when the weapon being reloaded is unequipped.
    /// </summary>
    private static void BeforeUnequip(Equippable_RangedWeapon __instance)
    {
        if (reloading != null && reloading.Pointer == __instance.Pointer)
            StopLocalReload(true);
    }

    internal static void Update()
    {
        if (reloading == null) return;
        try
        {
            // Ends with a notification once the weapon is no longer equipped or has finished
            // reloading. An exception ends it without one.
            if (reloading == null || !IsCurrentLocal(reloading) || !reloading.IsReloading) { StopLocalReload(true); return; }
            if (Time.time >= nextRefresh) RefreshLocalReload();
        }
        catch (Exception ex) { StopLocalReload(false); Warn(ex); }
    }

    /// <summary>
    /// Packs duration, current ammo and elapsed time into one Vector3. Resends let an observer that
    /// binds late join the reload at the right point.
    /// </summary>
    internal static void RefreshLocalReload()
    {
        if (reloading == null || reloadingSpec == null) return;
        float elapsed = Math.Clamp(reloading.timeSinceReloadStart, 0, reloadDuration);
        if (!float.IsFinite(elapsed)) return;
        Send(ReloadStart + reloadingSpec.Id + ":" + localSequence.ToString(CultureInfo.InvariantCulture),
            new Vector3(reloadDuration, reloading.Ammo, elapsed));
        nextRefresh = Time.time + .4f;
    }

    private static bool IsCurrentLocal(Equippable_RangedWeapon weapon)
    {
        Player player = Player.Local;
        Equippable equippable = PlayerSingleton<PlayerInventory>.Instance?.Equippable;
        return player != null && player.IsOwner && equippable != null && equippable.Pointer == weapon.Pointer;
    }

    /// <summary>
    /// Clears the state before sending, so a throw in Send still leaves no reload running. The end
    /// payload has x and z at zero, which the receiver requires.
    /// </summary>
    private static void StopLocalReload(bool notify)
    {
        Equippable_RangedWeapon weapon = reloading;
        WeaponSpec spec = reloadingSpec;
        reloading = null;
        reloadingSpec = null;
        nextRefresh = 0;
        if (!notify || weapon == null || spec == null) return;
        try
        {
            Send(ReloadEnd + spec.Id + ":" + localSequence.ToString(CultureInfo.InvariantCulture), new Vector3(0, weapon.Ammo, 0));
        }
        catch (Exception ex) { Warn(ex); }
    }

    private static void Send(string message, Vector3 data)
    {
        Player player = Player.Local;
        if (player == null || !player.IsOwner || sessionReady?.Invoke() == false) return;
        player.SendEquippableMessage_Networked_Vector(message, UnityEngine.Random.Range(1, int.MaxValue), data);
    }

    /// <summary>
    /// Returning false skips the original ReceiveMessage for every message with either prefix,
    /// including invalid ones and ones that throw; all other messages pass through.
    /// </summary>
    private static bool BeforeMessage(AvatarRangedWeapon __instance, string message, Il2CppSystem.Object data)
    {
        if (string.IsNullOrEmpty(message) || (!message.StartsWith(ReloadStart, StringComparison.Ordinal) && !message.StartsWith(ReloadEnd, StringComparison.Ordinal))) return true;
        try
        {
            var observer = Find(__instance);
            if (observer == null || sessionReady?.Invoke() == false || data == null) return false;
            int sequenceStart = message.LastIndexOf(':');
            // NumberStyles.None rejects signs and whitespace, and the sequence must be positive.
            // E.g. "EA1:R+:eg_auto_pistol:5" gives sequence 5 and action "EA1:R+:eg_auto_pistol".
            if (sequenceStart < ReloadStart.Length || !int.TryParse(message[(sequenceStart + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int sequence) || sequence <= 0) return false;
            string action = message[..sequenceStart];
            Vector3 values = data.Unbox<Vector3>();
            if (!float.IsFinite(values.x) || !float.IsFinite(values.y) || !float.IsFinite(values.z)) return false;
            if (action == ReloadStart + observer.Spec.Id)
            {
                // Same 0.1 to 15 second range the sender clamps to; elapsed must lie within the
                // duration, and ammo must be a whole number from zero to capacity.
                if (values.x < .1f || values.x > 15 || values.z < 0 || values.z > values.x || values.y < 0 || values.y > observer.Spec.Capacity || values.y != MathF.Floor(values.y)) return false;
                observer.StartReload(sequence, Time.time, values.x, values.z, (int)values.y);
            }
            else if (action == ReloadEnd + observer.Spec.Id && values.x == 0 && values.z == 0 && values.y >= 0 && values.y <= observer.Spec.Capacity && values.y == MathF.Floor(values.y))
                observer.EndMessage(sequence, (int)values.y);
        }
        catch (Exception ex) { Warn(ex); }
        return false;
    }

    /// <summary>
    /// Returns an observer only when it is bound to this exact weapon instance, not just to the
    /// same avatar.
    /// </summary>
    private static ObserverState Find(AvatarRangedWeapon weapon)
    {
        var animation = weapon.avatar?.Animation;
        return animation != null && observers.TryGetValue(animation.Pointer, out ObserverState observer) &&
            observer.Weapon.Pointer == weapon.Pointer ? observer : null;
    }

    /// <summary>
    /// For observed weapons, the original MagazineSize is kept in __state and replaced by -1 while
    /// Shoot runs; int.MinValue marks that nothing needs restoring.
    /// </summary>
    private static void BeforeShoot(AvatarRangedWeapon __instance, out int __state)
    {
        __state = int.MinValue;
        if (Find(__instance) == null) return;
        __state = __instance.MagazineSize;
        __instance.MagazineSize = -1;
    }

    /// <summary>
    /// A shot ends any mirrored reload and starts the slide's firing motion.
    /// </summary>
    private static void AfterShoot(AvatarRangedWeapon __instance)
    {
        ObserverState observer = Find(__instance);
        if (observer == null) return;
        observer.Shot(Time.time);
    }

    private static void RestoreMagazineSize(AvatarRangedWeapon __instance, int __state)
    {
        if (__state != int.MinValue && __instance != null) __instance.MagazineSize = __state;
    }

    /// <summary>
    /// Runs after the avatar's LateUpdate each frame. An observer whose weapon is no longer
    /// equipped, or whose update throws, is restored, its Sequence is recorded and it is removed.
    /// </summary>
    private static void AfterAvatarLateUpdate(AvatarAnimation __instance)
    {
        if (!observers.TryGetValue(__instance.Pointer, out ObserverState observer)) return;
        try
        {
            if (!observer.IsEquipped())
            {
                observer.Restore();
                completedSequences[observer.AvatarPointer] = observer.Sequence;
                observers.Remove(__instance.Pointer);
                return;
            }
            observer.Apply(Time.time);
        }
        catch (Exception ex)
        {
            observer.Restore();
            completedSequences[observer.AvatarPointer] = observer.Sequence;
            observers.Remove(__instance.Pointer);
            Warn(ex);
        }
    }

    /// <summary>
    /// Restores every moved part and forgets all local and remote state, including sequence
    /// counters.
    /// </summary>
    internal static void Reset()
    {
        StopLocalReload(false);
        foreach (ObserverState observer in observers.Values) observer.Restore();
        observers.Clear();
        completedSequences.Clear();
        localSequence = 0;
        failures = 0;
    }

    private static void Warn(Exception ex)
    {
        if (failures++ < 3) MelonLogger.Warning("Co-op weapon animation could not update: " + ex.GetType().Name + ": " + ex.Message);
    }

    private sealed class ObserverState
    {
        internal readonly AvatarRangedWeapon Weapon;
        internal readonly WeaponSpec Spec;
        internal readonly IntPtr AvatarPointer;
        private readonly Transform model;
        private readonly PartGroup magazine;
        private readonly PartGroup slide;
        /// <summary>
        /// Negative infinity makes now - shotAt infinite, so Pulse returns 0 until the first shot.
        /// </summary>
        private float shotAt = float.NegativeInfinity;
        private float reloadAt;
        private float duration;
        private bool reloadActive;
        /// <summary>
        /// Highest sequence accepted so far.
        /// </summary>
        internal int Sequence { get; private set; }
        /// <summary>
        /// A reload still running is not complete, so an observer rebound by a replay takes the
        /// sender's resends of it.
        /// </summary>
        internal int Completed => reloadActive ? Sequence - 1 : Sequence;

        /// <summary>
        /// Only "eg_auto_pistol" gets a slide group. PartGroup throws when a named part is missing,
        /// so Bind then throws.
        /// </summary>
        internal ObserverState(AvatarRangedWeapon weapon, WeaponSpec spec, Transform model, int previousSequence)
        {
            Weapon = weapon;
            Spec = spec;
            AvatarPointer = weapon.avatar?.Pointer ?? IntPtr.Zero;
            this.model = model;
            Sequence = previousSequence;
            magazine = new(model, WeaponVisuals.MagazineParts(spec.Id));
            if (spec.Id != "eg_auto_pistol") return;
            slide = new(model, WeaponVisuals.SlideParts());
        }

        internal bool IsEquipped()
        {
            return Weapon != null && model != null && Weapon.avatar != null && Weapon.avatar.CurrentEquippable != null &&
                Weapon.avatar.CurrentEquippable.Pointer == Weapon.Pointer;
        }

        /// <summary>
        /// Accepts a newer sequence, or a resend of the reload now active. For a resend, elapsed
        /// takes the larger of the reported and locally measured values, capped at the duration, so
        /// resends never rewind the animation. E.g. reloadAt 10, now 10.5 and reported 0.3 give
        /// elapsed 0.5, and reloadAt stays 10.
        /// </summary>
        internal void StartReload(int sequence, float now, float seconds, float elapsed, int ammo)
        {
            if (sequence < Sequence || sequence == Sequence && !reloadActive) return;
            if (sequence == Sequence) elapsed = Math.Max(elapsed, Math.Min(seconds, now - reloadAt));
            Sequence = sequence;
            reloadAt = now - elapsed;
            duration = seconds;
            reloadActive = true;
            Weapon.isReloading = true;
            Weapon.currentAmmo = ammo;
            shotAt = float.NegativeInfinity;
        }

        /// <summary>
        /// Uses the same acceptance rule as StartReload, so an end for an older or already finished
        /// sequence is ignored.
        /// </summary>
        internal void EndMessage(int sequence, int ammo)
        {
            if (sequence < Sequence || sequence == Sequence && !reloadActive) return;
            Sequence = sequence;
            EndReload(ammo);
        }

        internal void EndReload(int ammo)
        {
            reloadActive = false;
            Weapon.isReloading = false;
            Weapon.currentAmmo = ammo;
            magazine.Restore();
            slide?.Restore();
        }

        internal void Shot(float now)
        {
            if (reloadActive) EndReload(Math.Max(0, Weapon.currentAmmo));
            shotAt = now;
        }

        /// <summary>
        /// Ends a reload 0.5 seconds past its duration if no end message arrived. Reload time is
        /// scaled onto a 1.65-second timeline; e.g. a 3.3-second reload at 1 second in gives 0.5.
        /// The slide takes the larger of its firing and reload offsets.
        /// </summary>
        internal void Apply(float now)
        {
            if (reloadActive && now > reloadAt + duration + .5f) EndReload(Math.Max(0, Weapon.currentAmmo));
            float reload = reloadActive ? (now - reloadAt) * (1.65f / duration) : -1;
            float mag = RemotePartMotion.Pulse(reload, .21666667f, .5833333f, .5833333f, .85f);
            magazine.Move(new Vector3(0, -.26321685f, -.07919686f) * mag);
            if (slide == null) return;
            float fire = RemotePartMotion.Pulse(now - shotAt, 0, .0225f, .0225f, .09f);
            float cycle = RemotePartMotion.Pulse(reload, 1.3166667f, 1.4333333f, 1.45f, 1.5333333f);
            slide.Move(new Vector3(0, 0, -Math.Max(.056f * fire, .0411665f * cycle)));
        }

        /// <summary>
        /// Swallows errors from setting isReloading, so parts are still restored.
        /// </summary>
        internal void Restore()
        {
            reloadActive = false;
            try { if (Weapon != null) Weapon.isReloading = false; } catch { }
            magazine.Restore();
            slide?.Restore();
        }
    }

    /// <summary>
    /// Rest positions are captured once at construction; Move offsets every part by the same delta
    /// from them.
    /// </summary>
    private sealed class PartGroup
    {
        private readonly Transform[] parts;
        private readonly Vector3[] rest;
        private bool moved;

        internal PartGroup(Transform model, string[] names)
        {
            parts = new Transform[names.Length];
            rest = new Vector3[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                parts[i] = model.Find(names[i]) ?? throw new InvalidOperationException("Observer weapon part missing: " + names[i]);
                rest[i] = parts[i].localPosition;
            }
        }

        internal void Move(Vector3 delta)
        {
            // A zero delta restores the rest positions. The moved flag lets Restore skip rewriting
            // positions that are already at rest.
            if (delta.sqrMagnitude == 0) { Restore(); return; }
            moved = true;
            for (int i = 0; i < parts.Length; i++) parts[i].localPosition = rest[i] + delta;
        }

        internal void Restore()
        {
            if (!moved) return;
            moved = false;
            for (int i = 0; i < parts.Length; i++) try { if (parts[i] != null) parts[i].localPosition = rest[i]; } catch { }
        }
    }
}

/// <summary>
/// Returns 0 outside the open interval from start to end, rises from start to peak, holds 1 until
/// hold, then falls to end. The result is smoothed by raw² × (3 − 2·raw); e.g. Pulse(0.25, 0, 1, 1,
/// 2) gives raw 0.25 and 0.15625.
/// </summary>
internal static class RemotePartMotion
{
    internal static float Pulse(float time, float start, float peak, float hold, float end)
    {
        if (!float.IsFinite(time) || time <= start || time >= end) return 0;
        float raw = time < peak ? (time - start) / (peak - start)
            : time <= hold ? 1 : (end - time) / (end - hold);
        raw = Math.Clamp(raw, 0, 1);
        return raw * raw * (3 - 2 * raw);
    }
}
