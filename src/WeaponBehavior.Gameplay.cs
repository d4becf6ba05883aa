/*
 * Decides whether the held ranged weapon may be used this frame by joining the game's own checks
 * into one bool: window focus, nonzero time scale, typing, reload, hotbar and equipping flags, the
 * local player's states, open UI, free cam and the pause menu.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace ScheduleIEndgameArsenal;

internal static partial class WeaponBehavior
{
    /// <summary>
    /// The game's own conditions for using the held weapon. SniperScope adds the aim and the
    /// secondary button to these for its zoom.
    /// </summary>
    internal static bool GameplayAllowsFire(Equippable_RangedWeapon weapon)
    {
        var camera = PlayerSingleton<PlayerCamera>.Instance;
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        var player = Player.Local;
        // The && chain stops at the first false, so each null check guards the members read after
        // it: a missing inventory, player or camera gives false rather than throwing, while a
        // missing pause menu counts as not paused.
        return Application.isFocused && Time.timeScale > 0f
               && !GameInput.IsTyping
               && weapon.isActiveAndEnabled && !weapon.IsReloading
               && inventory != null
               && inventory.HotbarEnabled && inventory.EquippingEnabled
               && player != null && !player.IsArrested && !player.IsTased
               && !player.IsUnconscious && !player.IsRagdolled
               && !player.IsSleeping && !player.IsInVehicle
               && camera != null && camera.ActiveUIElementCount == 0
               && !camera.FreeCamEnabled
               && (PauseMenu.Instance == null || !PauseMenu.Instance.IsPaused);
    }
}
