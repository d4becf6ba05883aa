/*
 * Checks the sniper in a live scene and its pure helpers. Holding the secondary button for longer
 * than the aim time shows a named eyepiece overlay, hides every weapon renderer and narrows the
 * camera by the zoom step. While scoped, the wheel changes the step and is withheld from the
 * hotbar. A scoped shot keeps a distant NPC in view animated without leaving its visibility range
 * changed, and a bolt sound follows each shot unless the weapon is unequipped, including on remote
 * avatars. ScopeZoomPolicy, SniperTargetPolicy and ScopeOverlayPixels are then checked with fixed
 * numbers.
 */
using System.Linq;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Il2CppScheduleOne.GameInput;

namespace ScheduleIEndgameArsenal.Tests;

public class SniperTests
{
    /// <summary>
    /// Name of the overlay object; GameObject.Find finds it while scoped and returns null once the
    /// scope is released.
    /// </summary>
    const string Eyepiece = "Endgame Arsenal Sniper Eyepiece";
    /// <summary>
    /// Name of the bolt sound object that Bolt searches for under a weapon or avatar.
    /// </summary>
    const string BoltSound = "ArsenalSniperBoltSound";

    // Past the sniper's 0.4 s aim duration.
    static void AimFully(StandInScene scene)
    {
        // The secondary button stays held after return, so callers release it themselves with
        // SetButton(..., false).
        SetButton(ButtonCode.SecondaryClick, true);
        scene.RunFor(.6f);
    }

    static void Shoot(StandInScene scene)
    {
        // The trigger is held for exactly one frame and then released, so a single shot is fired.
        SetButton(ButtonCode.PrimaryClick, true);
        scene.Frame();
        SetButton(ButtonCode.PrimaryClick, false);
    }

    /// <summary>
    /// SingleOrDefault gives null when no bolt sound exists yet, and throws if there are two.
    /// </summary>
    static AudioSourceController Bolt(Component owner)
        => owner.GetComponentsInChildren<AudioSourceController>(true).SingleOrDefault(c => c.name == BoltSound);

    [Fact]
    public void ScopeShowsEyepieceZoomsByWheelHidesModelAndNarrowsView()
    {
        var scene = Game.Scene();
        var weapon = scene.Equip("eg_sniper");
        var camera = scene.PlayerCamera;
        // Inactive children are included, so the pistol's hidden parts are captured along with the
        // sniper's model.
        var renderers = weapon.GetComponentsInChildren<Renderer>(true);
        var visible = renderers.Select(r => r.enabled).ToArray();
        // The M1911's own parts are hidden under the sniper's model, and must stay hidden after.
        Assert.Contains(true, visible);
        Assert.Contains(false, visible);

        AimFully(scene);
        var eyepiece = GameObject.Find(Eyepiece);
        Assert.NotNull(eyepiece);
        var label = eyepiece.transform.Find("Magnification").GetComponent<Text>();
        // The scope opens at 4×, the magnification of the default step.
        Assert.StartsWith("4×", label.text);
        Assert.All(renderers, r => Assert.False(r.enabled));
        var fourTimes = camera.Camera.fieldOfView;
        Assert.Equal(ScopeZoomPolicy.FieldOfView(camera.DefaultFOV, 4), fourTimes);

        // One notch up moves the step from 4× to 6×; clearing the axis afterwards leaves a single
        // notch to read.
        MouseWheelAxis = new Vector2(0, 1);
        scene.Frame();
        // The wheel zooms, so the hotbar must not switch items.
        Assert.Equal(0f, MouseScrollDelta);
        MouseWheelAxis = default;
        scene.Frame();
        Assert.StartsWith("6×", label.text);
        Assert.Equal(ScopeZoomPolicy.FieldOfView(camera.DefaultFOV, 6), camera.Camera.fieldOfView);
        Assert.True(camera.Camera.fieldOfView < fourTimes);

        SetButton(ButtonCode.SecondaryClick, false);
        scene.Frame();
        Assert.Null(GameObject.Find(Eyepiece));
        // Every renderer returns to its exact state before scoping, so the pistol's parts stay
        // off.
        Assert.Equal(visible, renderers.Select(r => r.enabled));
        Assert.Equal(camera.DefaultFOV, camera.Camera.fieldOfView);
        // Unscoped, the hotbar reads the wheel again.
        MouseWheelAxis = new Vector2(0, 1);
        // No frame is needed for this: MouseScrollDelta reads the wheel axis directly.
        Assert.Equal(1f, MouseScrollDelta);
    }

    [Fact]
    public void ScopedShotKeepsDistantNpcInViewAnimatedButNotOneBehind()
    {
        var scene = Game.Scene();
        var weapon = (Il2CppScheduleOne.Equipping.Equippable_RangedWeapon)scene.Equip("eg_sniper");
        var distant = scene.Npcs.Single(n => n.name == "Distant NPC").Avatar;
        var behind = scene.Npcs.Single(n => n.name == "NPC behind").Avatar;
        // The squared range is saved so it can be checked as unchanged after the shot.
        var visibility = distant._visibilityRangeSqr;
        AimFully(scene);
        // 120 m is beyond the avatar's own range: the game culls it.
        Assert.False(distant.Animation.enabled);

        var ammo = weapon.Ammo;
        Shoot(scene);
        // One round fewer shows the shot was fired.
        Assert.Equal(ammo - 1, weapon.Ammo);
        scene.RunFor(.5f);
        // Only raising the range inside UpdateAnimationActive can keep it animated; it reads the
        // original between frames.
        Assert.True(distant.Animation.enabled);
        Assert.Equal(visibility, distant._visibilityRangeSqr);
        // The NPC behind the player stays culled with its range untouched, so only bodies in view
        // are kept animated.
        Assert.False(behind.Animation.enabled);
        Assert.Equal(visibility, behind._visibilityRangeSqr);
    }

    [Fact]
    public void SniperShotPlaysBoltCycleLaterUnlessUnequippedAndForRemoteAvatars()
    {
        var scene = Game.Scene();
        // The pump shotgun's "Cock sound" clip is the reference the bolt sound must reuse.
        var clip = Resources.Load<GameObject>("Weapons/Shotty/PumpShotgun_Equipped")
            .transform.Find("Cock sound").GetComponent<AudioSource>().clip;
        var weapon = scene.Equip("eg_sniper");
        Shoot(scene);
        scene.RunFor(.15f);
        // No bolt sound exists 0.15 s after the shot, yet one is playing by 0.25 s, so it is
        // delayed by an amount between the two.
        Assert.Null(Bolt(weapon));
        scene.RunFor(.1f);
        var bolt = Bolt(weapon);
        Assert.NotNull(bolt);
        Assert.Same(clip, bolt.AudioSource.clip);
        Assert.True(bolt.isPlaying);

        weapon = scene.Equip("eg_sniper");
        Shoot(scene);
        // Unequipping right after the shot must cancel the pending bolt; FindObjectsOfTypeAll also
        // finds inactive objects, so none may exist anywhere.
        scene.Unequip();
        scene.RunFor(.5f);
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<AudioSourceController>(), c => c.name == BoltSound);

        var remote = scene.AddRemotePlayer(1);
        // A remote avatar equips the sniper through the path "EndgameArsenal/eg_sniper" and must
        // get the same delayed bolt sound.
        var avatarWeapon = (AvatarRangedWeapon)remote.Avatar.SetEquippable("EndgameArsenal/eg_sniper");
        avatarWeapon.Shoot();
        scene.RunFor(.25f);
        bolt = Bolt(avatarWeapon);
        Assert.NotNull(bolt);
        Assert.Same(clip, bolt.AudioSource.clip);
        Assert.True(bolt.isPlaying);
    }

    [Fact]
    public void ZoomStepsOneAtATimeWithinTheMagnificationsAndNarrowsTheView()
    {
        // Any positive scroll moves up one step and any negative one moves down one, whatever the
        // size: 5 from step 3 stays at 3 and -1 from 0 stays at 0. NaN keeps the step, and an
        // out-of-range 9 is clamped to 3.
        Assert.Equal(2, ScopeZoomPolicy.Step(ScopeZoomPolicy.DefaultStep, 1f));
        Assert.Equal(0, ScopeZoomPolicy.Step(1, -.01f));
        Assert.Equal(3, ScopeZoomPolicy.Step(3, 5f));
        Assert.Equal(0, ScopeZoomPolicy.Step(0, -1f));
        Assert.Equal(2, ScopeZoomPolicy.Step(2, float.NaN));
        Assert.Equal(3, ScopeZoomPolicy.Step(9, 0f));

        // 2·atan(tan 37.5° / 4) ≈ 21.7°.
        Assert.Equal(21.7f, ScopeZoomPolicy.FieldOfView(75f, 4f), .05f);
        // The formula would give about 2.5° here, so the view has a floor of 5°.
        Assert.Equal(5f, ScopeZoomPolicy.FieldOfView(20f, 8f));
        // NaN inputs fall back to a 75° view at 4×.
        Assert.Equal(ScopeZoomPolicy.FieldOfView(75f, 4f), ScopeZoomPolicy.FieldOfView(float.NaN, float.NaN));
        // A magnification below 1 never widens the view.
        Assert.Equal(70f, ScopeZoomPolicy.FieldOfView(70f, .5f));
    }

    [Fact]
    public void KeptBodiesAreScopedInRangeAndInsideTheViewByTheirEdge()
    {
        // The arguments are the scoped flag, distance, cosine of the angle off the view axis,
        // field of view, aspect and range; a body 120 m out and straight ahead is kept.
        Assert.True(SniperTargetPolicy.ShouldKeepBody(true, 120f, 1f, 20f, 16f / 9f, 500f));
        Assert.False(SniperTargetPolicy.ShouldKeepBody(false, 120f, 1f, 20f, 16f / 9f, 500f));
        // A cosine of -1 puts the body straight behind, so it is not kept.
        Assert.False(SniperTargetPolicy.ShouldKeepBody(true, 120f, -1f, 20f, 16f / 9f, 500f));
        Assert.False(SniperTargetPolicy.ShouldKeepBody(true, float.NaN, 1f, 20f, 16f / 9f, 500f));
        // Range plus the 2 m body radius.
        Assert.True(SniperTargetPolicy.ShouldKeepBody(true, 501.5f, 1f, 20f, 16f / 9f, 500f));
        Assert.False(SniperTargetPolicy.ShouldKeepBody(true, 502.5f, 1f, 20f, 16f / 9f, 500f));
        // 20° off axis, a 20° square view reaches 14° to its corner: only the body's 11.3° at
        // 10 m brings its edge into the lens.
        var off20 = (float)System.Math.Cos(20 * System.Math.PI / 180);
        Assert.True(SniperTargetPolicy.ShouldKeepBody(true, 10f, off20, 20f, 1f, 500f, 2f));
        Assert.False(SniperTargetPolicy.ShouldKeepBody(true, 10f, off20, 20f, 1f, 500f, 0f));
        // At 100 m the same 2 m body spans only about 1.1°, so its edge stays outside the 14°
        // corner.
        Assert.False(SniperTargetPolicy.ShouldKeepBody(true, 100f, off20, 20f, 1f, 500f, 2f));
    }

    [Fact]
    public void EyepieceIsOpaqueOutsideAndClearInTheLensButForTheReticle()
    {
        // The pixels are RGBA bytes, row by row and four per pixel, which is what the At helper
        // indexes.
        var rgba = ScopeOverlayPixels.Generate();
        const int size = ScopeOverlayPixels.Size;
        Assert.Equal(size * size * 4, rgba.Length);
        int At(int x, int y) => (y * size + x) * 4;
        // The four corners and the middle of the left edge lie outside the lens and are opaque
        // black.
        foreach (var (x, y) in new[] { (0, 0), (size - 1, 0), (0, size - 1), (size - 1, size - 1), (0, size / 2) })
            Assert.Equal(new byte[] { 0, 0, 0, 255 }, rgba[At(x, y)..(At(x, y) + 4)]);
        // Off the crosshair, inside the lens, nothing covers the view.
        Assert.Equal(0, rgba[At(size / 2 + 150, size / 2 + 150) + 3]);
        // This pixel, 20 px from the centre on both axes, sits off both crosshair lines, so it is
        // fully clear.
        Assert.Equal(0, rgba[At(size / 2 + 20, size / 2 + 20) + 3]);
        // The centre dot and the horizontal line are dark and mostly opaque.
        foreach (var x in new[] { size / 2, size / 2 + 20 })
        {
            // The centre and a point 20 px along the horizontal line must be mostly opaque (alpha
            // above 150) and dark (red below 20).
            var at = At(x, size / 2);
            Assert.True(rgba[at + 3] > 150);
            Assert.True(rgba[at] < 20);
        }
    }
}
