// Stand-in for the game's equippables, avatars, avatar animation and audio manager.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using static Il2CppScheduleOne.GameInput;

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable : MonoBehaviour
    {
        public ItemInstance itemInstance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Equip(ItemInstance item) => itemInstance = item;

        /// <summary>A held item is dropped from the hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Unequip() => Destroy(gameObject);
    }

    public class Equippable_RangedWeapon : Equippable
    {
        public enum EReloadType { Standard, Single }

        public StorableItemDefinition Magazine;
        public int MagazineSize = 7;
        public float FireCooldown = .25f;
        public float Range = 40f;
        public float Damage = 30f;
        public float ImpactForce = 100f;
        public float HeadshotMultiplier = 2f;
        public float MinSpread, MaxSpread, AccuracyChangeDuration, AccuracyDropPerShot;
        public float AimDuration = .2f;
        public float MinAimFOVReduction, MaxAimFOVReduction;
        public bool CanReload = true;
        public EReloadType ReloadType;
        public bool MustBeCocked, CockedByDefault, AutoCockAfterReload;
        public AvatarEquippable AvatarEquippable;
        public float ReloadStartTime = .4f, ReloadEndTime = .8f;

        public IntegerItemInstance weaponItem;
        public float TimeSinceFire = 100f;
        public float Aim;
        public bool aimStarted;
        public bool IsReloading;
        public float timeSinceReloadStart;
        /// <summary>Stand-in: the directions of the last shot, where the game would cast its bullets.</summary>
        public Il2CppStructArray<Vector3> LastBulletDirections;

        public int Ammo => weaponItem?.Value ?? 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Equip(ItemInstance item)
        {
            base.Equip(item);
            weaponItem = item as IntegerItemInstance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Unequip() => base.Unequip();

        /// <summary>Runs each frame while held: timers, reload, aim, and a shot on a press.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInput()
        {
            TimeSinceFire += Time.deltaTime;
            if (IsReloading)
            {
                timeSinceReloadStart += Time.deltaTime;
                if (timeSinceReloadStart >= ReloadStartTime + ReloadEndTime)
                {
                    IsReloading = false;
                    if (weaponItem != null) weaponItem.Value = MagazineSize;
                }
            }
            aimStarted = GetButton(ButtonCode.SecondaryClick) && !IsReloading;
            Aim = Mathf.MoveTowards(Aim, aimStarted ? 1f : 0f, Time.deltaTime / Math.Max(AimDuration, .01f));
            if (GetButtonDown(ButtonCode.PrimaryClick) && CanFire(true)) Fire();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanFire(bool checkAmmo) => !IsReloading && TimeSinceFire >= FireCooldown && (!checkAmmo || Ammo > 0);

        /// <summary>Spends a round, restarts TimeSinceFire and casts along GetBulletDirections.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            if (weaponItem != null) weaponItem.Value = Math.Max(0, weaponItem.Value - 1);
            TimeSinceFire = 0f;
            LastBulletDirections = GetBulletDirections();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppStructArray<Vector3> GetBulletDirections()
        {
            var camera = PlayerSingleton<PlayerCamera>.Instance?.Camera;
            return new Il2CppStructArray<Vector3>(new[] { camera != null ? camera.transform.forward : transform.forward });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reload()
        {
            if (IsReloading || !CanReload) return;
            IsReloading = true;
            timeSinceReloadStart = 0f;
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public AvatarAnimation Animation;
        public AvatarEquippable CurrentEquippable;
        public Transform LeftHandAlignmentPoint;
        public Transform MiddleSpine;
        public bool Ragdolled;
        public bool IsCulled;
        public float _visibilityRangeSqr = 900f;

        /// <summary>Wears the equippable loaded from the path, or nothing for an empty path.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AvatarEquippable SetEquippable(string assetPath)
        {
            if (CurrentEquippable != null) CurrentEquippable.Unequip();
            CurrentEquippable = null;
            if (string.IsNullOrEmpty(assetPath)) return null;
            var prefab = Resources.Load<GameObject>(assetPath);
            if (prefab == null) return null;
            var equippable = Instantiate(prefab, transform, false).GetComponent<AvatarEquippable>();
            equippable.Equip(this);
            CurrentEquippable = equippable;
            return equippable;
        }

        /// <summary>Animates the avatar only within its visibility range of the player's camera.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAnimationActive()
        {
            var camera = PlayerSingleton<PlayerCamera>.Instance?.Camera;
            if (camera == null || Animation == null) return;
            Animation.enabled = (transform.position - camera.transform.position).sqrMagnitude <= _visibilityRangeSqr;
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    public class AvatarEquippable : MonoBehaviour
    {
        public string AssetPath;
        public Transform AlignmentPoint;
        public Avatar avatar;
        public bool _equipped;

        public virtual void Equip(Avatar wearer)
        {
            avatar = wearer;
            _equipped = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Unequip()
        {
            _equipped = false;
            Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ReceiveMessage(string message, Il2CppSystem.Object data) { }
    }

    public class AvatarRangedWeapon : AvatarEquippable
    {
        public int MagazineSize = 7;
        public float Damage, MaxFireRate, ImpactForce;
        public Transform MuzzlePoint;
        public bool isReloading;
        public int currentAmmo;
        public float EquipTime = .25f;
        private float equippedAt;
        private float lastShotAt = float.NegativeInfinity;

        public float timeEquipped => Time.time - equippedAt;
        public float timeSinceLastShot => Time.time - lastShotAt;

        public override void Equip(Avatar wearer)
        {
            base.Equip(wearer);
            equippedAt = Time.time;
            currentAmmo = MagazineSize;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Unequip() => base.Unequip();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ReceiveMessage(string message, Il2CppSystem.Object data) { }

        /// <summary>A shot seen on this avatar; it spends a round unless the magazine size is -1.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Shoot()
        {
            lastShotAt = Time.time;
            if (MagazineSize != -1) currentAmmo = Math.Max(0, currentAmmo - 1);
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarAnimation : MonoBehaviour
    {
        public Animator _animator;
        public AvatarIKController _ikController;
        public bool IsSeated;
        public bool StandUpAnimationPlaying;

        /// <summary>The pose is the animator's; nothing changes here in the stand-in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }
    }

    public class AvatarIKController : MonoBehaviour
    {
        public BipedIK BodyIK;
    }
}

namespace Il2CppScheduleOne.Audio
{
    public class AudioSourceController : MonoBehaviour
    {
        public AudioSource AudioSource;
        public EAudioType AudioType;
        public float VolumeMultiplier = 1f;

        public bool isPlaying => AudioSource != null && AudioSource.isPlaying;
        public void SetLoop(bool loop) => AudioSource.loop = loop;
        public void SetBasePitch(float pitch) => AudioSource.pitch = pitch;
        public void SetSpacialBlend(float blend) => AudioSource.spatialBlend = blend;
        public void ApplyMixer() => AudioSource.volume = VolumeMultiplier;
        public void Play() => AudioSource.Play();
        public void Stop() => AudioSource.Stop();
    }

    public sealed class AudioManager : Singleton<AudioManager>
    {
        public AudioSourceController CreateAudioSourceController(EAudioType type, AudioClip clip, float volume, bool spatial)
        {
            var holder = new GameObject("AudioSourceController");
            var source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = spatial ? 1f : 0f;
            var controller = holder.AddComponent<AudioSourceController>();
            controller.AudioSource = source;
            controller.AudioType = type;
            controller.VolumeMultiplier = volume;
            return controller;
        }
    }
}
