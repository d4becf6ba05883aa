/*
 * Exercises how arsenal guns handle in test scenes: firing cadence and recoil with the trigger
 * held, the arsenal model's magazine and slide copying the hidden native parts' motion, and the
 * left hand's IK grip, which is dropped during a reload. It also checks the pure pieces
 * underneath: BallisticsState's build-up, recovery and clamping, BallisticsMath.OffsetDirection's
 * aim and spread cone, and AutoFirePolicy's rule. Input goes through GameInput's static button
 * state and IsTyping flag, so a test must release whatever it sets, and frames advance game time
 * in Dt steps.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.StandIn;
using UnityEngine;
using Xunit;
using static Il2CppScheduleOne.GameInput;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Num = System.Numerics.Vector3;

namespace ScheduleIEndgameArsenal.Tests;

public class HandlingTests
{
    /// <summary>
    /// One frame at 60 Hz. Shots land on frame boundaries, so the gap between two can exceed the
    /// fire interval by up to one Dt.
    /// </summary>
    const float Dt = 1f / 60f;

    static Equippable_RangedWeapon Hold(StandInScene scene, string id)
        => (Equippable_RangedWeapon)scene.Equip(id);

    static void Near(Vector3 expected, Vector3 actual)
        => Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"expected {expected}, got {actual}");

    /// <summary>Runs frames with the trigger held and returns the game time of each shot.</summary>
    static List<float> HoldTrigger(StandInScene scene, Equippable_RangedWeapon gun, float seconds)
    {
        var shots = new List<float>();
        SetButton(ButtonCode.PrimaryClick, true);
        for (var t = 0f; t < seconds; t += Dt)
        {
            // A drop in Ammo across a frame counts as one shot at that frame's Time.time.
            var before = gun.Ammo;
            scene.Frame(Dt);
            if (gun.Ammo < before) shots.Add(Time.time);
        }
        // Releasing and running one more frame leaves the trigger up, so the next call starts a
        // fresh press; the sniper fires again only on such a press.
        SetButton(ButtonCode.PrimaryClick, false);
        scene.Frame(Dt);
        return shots;
    }

    [Fact]
    public void TriggerFiresAtTheIntervalWithRecoilAndOnlyWhenGameplayAllows()
    {
        var scene = Game.Scene();
        foreach (var id in new[] { "eg_auto_pistol", "eg_m4" })
        {
            var spec = WeaponCatalog.Find(id);
            var gun = Hold(scene, id);
            Assert.Equal(spec.Capacity, gun.Ammo);
            // Capacity × FireInterval plus a spare second empties the magazine. Exactly Capacity
            // shots show that nothing fires once it is empty.
            var shots = HoldTrigger(scene, gun, spec.Capacity * spec.FireInterval + 1f);
            Assert.Equal(spec.Capacity, shots.Count);
            Assert.Equal(0, gun.Ammo);
            for (var i = 1; i < shots.Count; i++)
                Assert.InRange(shots[i] - shots[i - 1], spec.FireInterval - 1e-4f, spec.FireInterval + Dt + 1e-4f);

            // The last shot carries the recoil and spread of the ones before: pitched up and aside.
            var camera = scene.PlayerCamera.Camera.transform;
            var direction = gun.LastBulletDirections[0];
            // A positive up component shows the pitch recoil, and a non-zero right component shows
            // the sideways push.
            Assert.True(Vector3.Dot(direction, camera.up) > .01f, id + " " + direction);
            Assert.True(Math.Abs(Vector3.Dot(direction, camera.right)) > 1e-4f, id + " " + direction);
        }

        // The sniper fires once however long the trigger is held, and once more on a second press,
        // using two rounds.
        var sniper = Hold(scene, "eg_sniper");
        Assert.Single(HoldTrigger(scene, sniper, 3f));
        Assert.Single(HoldTrigger(scene, sniper, .1f));
        Assert.Equal(WeaponCatalog.Find("eg_sniper").Capacity - 2, sniper.Ammo);

        var m4 = Hold(scene, "eg_m4");
        // While the player is typing the trigger does nothing. IsTyping is static, so it is reset
        // before the next press.
        IsTyping = true;
        Assert.Empty(HoldTrigger(scene, m4, .5f));
        IsTyping = false;
        Assert.NotEmpty(HoldTrigger(scene, m4, .1f));
    }

    [Fact]
    public void MagazineAndSlideFollowTheNativeParts()
    {
        var scene = Game.Scene();
        var gun = Hold(scene, "eg_auto_pistol");
        var model = gun.transform.Find("eg_auto_pistol_OriginalModel");
        var magazine = model.Find("Magazine");
        var slide = model.Find("Slide");
        var magazineRest = magazine.localPosition;
        var slideRest = slide.localPosition;
        var nativeMagazine = gun.transform.Find("M1911/Magazine");
        var nativeSlide = gun.transform.Find("M1911/1911/Slide");

        // The stand-in plays no clips, so the test moves the native parts as the game's animation would.
        scene.Reload();
        scene.Frame();
        // The native magazine is moved one frame into the reload; .2 s later the arsenal magazine
        // shows the same offset from its rest.
        nativeMagazine.localPosition += new Vector3(0f, -.1f, .02f);
        scene.RunFor(.2f);
        Assert.True(gun.IsReloading);
        Near(magazineRest + new Vector3(0f, -.1f, .02f), magazine.localPosition);
        // About 1.4 s into the reload it is over, and the arsenal magazine is back at rest
        // although the native one is still offset; the next line undoes that offset.
        scene.RunFor(1.2f);
        Assert.False(gun.IsReloading);
        Assert.Equal(magazineRest, magazine.localPosition);
        nativeMagazine.localPosition -= new Vector3(0f, -.1f, .02f);

        SetButton(ButtonCode.PrimaryClick, true);
        scene.Frame();
        SetButton(ButtonCode.PrimaryClick, false);
        Assert.Equal(WeaponCatalog.Find("eg_auto_pistol").Capacity - 1, gun.Ammo);
        // The one shot plays the native M1911 Fire clip at speed 3.
        Assert.Equal(3f, gun.transform.Find("M1911").GetComponent<Animation>()["M1911 Fire"].speed, 3);
        // A move of the native slide shows on the arsenal slide by the next frame.
        nativeSlide.localPosition += new Vector3(0f, 0f, -.05f);
        scene.Frame();
        Near(slideRest + new Vector3(0f, 0f, -.05f), slide.localPosition);
        // Once the shortened fire clip is over, the slide is back even if the native part is not.
        scene.RunFor(.2f);
        Assert.Equal(slideRest, slide.localPosition);
    }

    [Fact]
    public void SupportHandTakesTheGripAndLetsGoWhileReloading()
    {
        var scene = Game.Scene();
        Hold(scene, "eg_m4");
        var avatar = scene.LocalPlayer.Avatar;
        AssertGrip(scene, avatar, () => avatar.CurrentEquippable.transform.Find("eg_m4_OriginalModel"));

        // First person: the viewmodel's own avatar holds the gun in the camera.
        scene = Game.Scene();
        var sniper = Hold(scene, "eg_sniper");
        AssertGrip(scene, scene.Viewmodel.Avatar, () => sniper.transform.Find("eg_sniper_OriginalModel"));
    }

    static void AssertGrip(StandInScene scene, Avatar avatar, Func<Transform> model)
    {
        // The hand must start more than .1 away from the ArsenalSupportPalm anchor, so ending on
        // it within 1e-4 proves the IK moved it there.
        var solver = avatar.Animation._ikController.BodyIK.GetGoalIK(AvatarIKGoal.LeftHand);
        var hand = avatar.Animation._animator.GetBoneTransform(HumanBodyBones.LeftHand);
        var start = hand.position;
        scene.RunFor(.5f);
        var palm = model().Find("ArsenalSupportPalm").position;
        Assert.True(Vector3.Distance(start, palm) > .1f);
        Near(palm, hand.position);
        Assert.Equal(1f, solver.IKPositionWeight);

        // During a reload the solver's weight drops to 0 and its target is cleared. Two seconds
        // later, with the reload over, the grip weight is back at 1.
        scene.Reload();
        scene.RunFor(.1f);
        Assert.Equal(0f, solver.IKPositionWeight);
        Assert.Null(solver.target);
        scene.RunFor(2f);
        Assert.Equal(1f, solver.IKPositionWeight);
    }

    [Fact]
    public void BallisticsStateRecoversAfterTheDelayResetsOnAClockGoingBackAndClamps()
    {
        var tuning = BallisticsTuning.For("eg_m4");
        var state = new BallisticsState();
        // The lateral sample counts at most one yaw step either way.
        state.RecordShot(1.0, 0f, 5f, tuning);
        Assert.Equal(tuning.PitchPerShot, state.Pitch, 5);
        Assert.Equal(tuning.YawPerShot, state.Yaw, 5);
        Assert.Equal(tuning.BloomPerShot, state.Bloom, 5);

        // Recovery waits RecoveryDelay after the last shot. At .01 s before it nothing has
        // changed, and at .05 s after it pitch and bloom have each dropped by .05 s of their
        // recovery rate.
        state.Advance(1.0 + tuning.RecoveryDelay - .01, tuning);
        Assert.Equal(tuning.PitchPerShot, state.Pitch, 5);
        state.Advance(1.0 + tuning.RecoveryDelay + .05, tuning);
        Assert.Equal(tuning.PitchPerShot - .05f * tuning.RecoilRecoveryPerSecond, state.Pitch, 4);
        Assert.Equal(tuning.BloomPerShot - .05f * tuning.BloomRecoveryPerSecond, state.Bloom, 4);

        // A time of .5, earlier than the last shot at 1.0, means the clock went back, and all
        // three values reset to zero.
        state.Advance(.5, tuning);
        Assert.Equal((0f, 0f, 0f), (state.Pitch, state.Yaw, state.Bloom));

        // A hundred shots .01 s apart saturate everything: bloom stops at 1, pitch at MaxPitch,
        // and yaw at −MaxYaw from the negative lateral samples. A NaN second argument does not
        // spoil the clamped values.
        for (var i = 0; i < 100; i++) state.RecordShot(.5 + i * .01, float.NaN, i % 2 == 0 ? -5f : -7f, tuning);
        Assert.Equal(1f, state.Bloom);
        Assert.Equal(tuning.MaxPitch, state.Pitch);
        Assert.Equal(-tuning.MaxYaw, state.Yaw);
    }

    [Fact]
    public void OffsetDirectionKeepsTheAimWithoutRecoilAndSpreadsInsideTheCone()
    {
        var aim = Num.Normalize(new Num(.3f, -.2f, 1f));
        // The last two have the camera's up along the aim, where the basis takes another axis.
        foreach (var (forward, up) in new[] { (aim, Num.UnitY), (aim, aim), (Num.UnitY, Num.UnitY) })
        {
            // A zero sample keeps the direction on the aim, even when forward is four times unit
            // length.
            var kept = BallisticsMath.OffsetDirection(forward * 4f, up, default, .7f, .3f);
            Assert.True(Num.Dot(kept, forward) > .99999f);

            // With a 3° cone and the two unit inputs swept over a grid, every result is a unit
            // vector inside the cone.
            const float cone = 3f;
            var rim = 0f;
            for (var a = 0f; a <= 1f; a += .125f)
                for (var z = 0f; z <= 1f; z += .25f)
                {
                    var spread = BallisticsMath.OffsetDirection(forward, up, new BallisticsSample(0f, 0f, cone), a, z);
                    Assert.Equal(1f, spread.Length(), 4);
                    // Rounding can push the dot just past 1, where Acos gives NaN, so it is
                    // clamped first.
                    var angle = MathF.Acos(Math.Clamp(Num.Dot(spread, forward), -1f, 1f)) * 180f / MathF.PI;
                    Assert.InRange(angle, 0f, cone + .01f);
                    rim = Math.Max(rim, angle);
                }
            // The widest angle over the grid equals the cone to one decimal, so the spread reaches
            // the cone's rim.
            Assert.Equal(cone, rim, 1);
        }
    }

    [Fact]
    public void AutoFirePolicyFiresOnlyWhenEveryConditionHolds()
    {
        // Each false case flips exactly one input from this firing case: one of the first four
        // flags false, a count of 0, or the last flag true.
        Assert.True(AutoFirePolicy.ShouldFire(true, true, true, true, 1, false));
        Assert.False(AutoFirePolicy.ShouldFire(false, true, true, true, 1, false));
        Assert.False(AutoFirePolicy.ShouldFire(true, false, true, true, 1, false));
        Assert.False(AutoFirePolicy.ShouldFire(true, true, false, true, 1, false));
        Assert.False(AutoFirePolicy.ShouldFire(true, true, true, false, 1, false));
        Assert.False(AutoFirePolicy.ShouldFire(true, true, true, true, 0, false));
        Assert.False(AutoFirePolicy.ShouldFire(true, true, true, true, 1, true));
    }
}
