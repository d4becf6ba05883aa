/*
 * Drives the mod's lifecycle: one settings object and one shared Harmony instance are handed to
 * the feature modules, then OnUpdate runs a throttled setup loop until the items are registered,
 * stocked in Stan's shop, settings are applied and model portraits are complete. Networking,
 * remote animations and the sniper chamber tick every frame regardless of the throttle, and the
 * scope ticks once setup is ready. The ready, settingsDirty, nextAttempt and failureCount fields
 * carry setup state between frames, and a scene load clears them so setup starts over.
 */
using System;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;

[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: MelonInfo(typeof(ScheduleIEndgameArsenal.ArsenalMod), ScheduleIEndgameArsenal.BuildConstants.ModName,
                     ScheduleIEndgameArsenal.BuildConstants.ModVersion,
                     ScheduleIEndgameArsenal.BuildConstants.ModGroup)]

namespace ScheduleIEndgameArsenal
{
    public sealed class ArsenalMod : MelonMod
    {
        private HarmonyLib.Harmony? patches;
        private ArsenalSettings? settings;
        private bool settingsDirty = true;
        private float nextAttempt;
        private int failureCount;
        private bool ready;

        public override void OnInitializeMelon()
        {
            // The change callback marks settings dirty and zeroes nextAttempt, so the next
            // OnUpdate reapplies them instead of waiting out the retry delay.
            settings = new ArsenalSettings(() => { settingsDirty = true; nextAttempt = 0f; });
            RegistryAndShop.BindSettings(settings);
            patches = new HarmonyLib.Harmony("examplemaker.schedulei.endgamearsenal");
            ArsenalNetworkSession.Initialize(patches, settings);
            RegistryAndShop.Initialize(patches);
            WeaponBehavior.Initialize(patches);
            AvatarWeapons.Initialize(patches);
            HandPoses.Initialize(patches);
            WeaponAnimations.Initialize(patches);
            RemoteWeaponAnimations.Initialize(patches, null);
            SniperScope.Initialize(patches);
            SniperTargets.Initialize(patches);
            SniperChamber.Initialize(patches);
            LoggerInstance.Msg("Endgame Arsenal 1.0.5 local test: " +
                               "co-op settings and remote weapon animations.");
        }

        public override void OnUpdate()
        {
            ArsenalNetworkSession.Update();
            RemoteWeaponAnimations.Update();
            SniperChamber.Update();
            if (ready) SniperScope.Update();
            // Once ready, with portraits complete and nothing dirty, the throttled setup below is
            // skipped entirely.
            if (ready && RegistryAndShop.PortraitsComplete && !settingsDirty) return;
            if (Time.unscaledTime < nextAttempt) return;
            // Setup work runs at most once per second of unscaled time; the failure paths push
            // this out to five seconds.
            nextAttempt = Time.unscaledTime + 1f;
            try
            {
                if (ready)
                {
                    if (settingsDirty)
                    {
                        // If ApplySettings reports failure, settingsDirty stays true and the apply
                        // is retried on the next one-second pass; the network session is told
                        // whether it succeeded.
                        settingsDirty = !RegistryAndShop.ApplySettings();
                        ArsenalNetworkSession.SettingsApplied(!settingsDirty);
                    }
                    if (!RegistryAndShop.PortraitsComplete)
                        RegistryAndShop.RetryModelPortraits();
                    return;
                }
                // Registration is attempted on every pass, even before the game has finished
                // loading, but its result is only acted on once loading completes.
                var templatesReady = RegistryAndShop.TryRegister();
                var load = Singleton<LoadManager>.Instance;
                if (load == null || !load.IsGameLoaded || load.IsLoading) return;
                if (!templatesReady)
                {
                    nextAttempt = Time.unscaledTime + 5f;
                    // The post-increment means only the first three consecutive failures are
                    // logged; failureCount returns to zero after a pass that reaches the shop
                    // step.
                    if (failureCount++ < 3) LoggerInstance.Warning(
                        "Arsenal items could not initialize from the game's M1911 and magazine templates. " +
                        "Retrying in 5 seconds.");
                    return;
                }
                // ready becomes true only when TryAddToStan succeeds; otherwise the whole sequence
                // repeats a second later.
                if (RegistryAndShop.TryAddToStan() && !ready)
                {
                    ready = true;
                    settingsDirty = !RegistryAndShop.ApplySettings();
                    ArsenalNetworkSession.SettingsApplied(!settingsDirty);
                    LoggerInstance.Msg(
                        "Stan's shop has the three endgame weapons and their matching rounds. " +
                        "Native rank requirements apply.");
                }
                failureCount = 0;
            }
            catch (Exception ex)
            {
                // Any exception during setup delays the next attempt by five seconds and shares
                // the three-warning limit.
                nextAttempt = Time.unscaledTime + 5f;
                if (failureCount++ < 3) LoggerInstance.Warning(
                    $"Arsenal setup will retry: {ex.GetType().Name}: {ex.Message}");
            }
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // A new scene invalidates the shop setup, so every setup flag is cleared and the loop
            // starts again from registration.
            nextAttempt = 0f; ready = false; settingsDirty = true; failureCount = 0;
            ArsenalNetworkSession.Reset();
            RemoteWeaponAnimations.Reset();
            WeaponBehavior.Reset(); SniperScope.Reset(); SniperChamber.Reset();
            HandPoses.Reset(); WeaponAnimations.Reset();
        }

        public override void OnDeinitializeMelon()
        {
            ArsenalNetworkSession.Reset();
            RemoteWeaponAnimations.Reset();
            SniperChamber.Reset(); SniperScope.Reset();
            // Settings are disposed and the Harmony patches removed only after the modules have
            // been reset.
            HandPoses.Reset(); WeaponAnimations.Reset(); settings?.Dispose(); patches?.UnpatchSelf();
        }
    }
}
