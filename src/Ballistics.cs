/*
 * Models recoil and spread for arsenal weapons. BallisticsTuning.For supplies constants per weapon
 * ID, or all zeros for unknown IDs. BallisticsState adds bloom, pitch and yaw on each shot and
 * decays them toward zero once the recovery delay after the last shot has passed. Sampling turns
 * the current state into angles for a given amount of aim.
 */
using System;

namespace ScheduleIEndgameArsenal;

internal readonly record struct BallisticsTuning(
    float BloomPerShot,
    float HipBloomDegrees,
    float AimBloomDegrees,
    float PitchPerShot,
    float YawPerShot,
    float AimRecoilScale,
    float MaxPitch,
    float MaxYaw,
    float RecoveryDelay,
    float BloomRecoveryPerSecond,
    float RecoilRecoveryPerSecond)
{
    public static BallisticsTuning For(string? id) => id switch
    {
        "eg_auto_pistol" => new(0.14f, 3.4f, 1.7f, 0.72f, 0.25f, 0.65f, 7f, 1.6f, 0.18f, 1.3f, 6f),
        "eg_m4" => new(0.11f, 2.6f, 1.15f, 0.48f, 0.15f, 0.65f, 5.5f, 1.1f, 0.2f, 1.2f, 5f),
        "eg_sniper" => new(0.30f, 2f, 0.12f, 1.8f, 0.22f, 0.4f, 4f, 0.8f, 0.3f, 1.4f, 5.5f),
        _ => default,
    };
}

internal readonly record struct BallisticsSample(
    float PitchDegrees,
    float YawDegrees,
    float BloomDegrees);

internal sealed class BallisticsState
{
    /// <summary>
    /// NaN marks that no update has happened yet, so the first Advance only records the time.
    /// </summary>
    private double lastUpdate = double.NaN;
    private double lastShot = double.NegativeInfinity;

    public float Bloom { get; private set; }
    public float Pitch { get; private set; }
    public float Yaw { get; private set; }

    public void Advance(double now, BallisticsTuning tuning)
    {
        if (!double.IsFinite(now)) return;
        // A first call, or time moving backwards, resets all recoil and the shot time instead of
        // decaying them.
        if (double.IsNaN(lastUpdate) || now < lastUpdate)
        {
            Bloom = Pitch = Yaw = 0f;
            lastShot = double.NegativeInfinity;
            lastUpdate = now;
            return;
        }

        // Recovery counts only the time after both the previous update and the post-shot delay.
        // For example, lastShot 1.0, delay 0.2, lastUpdate 1.1 and now 1.5 give 0.3 seconds.
        var delta = (float)Math.Max(0, now - Math.Max(lastUpdate, lastShot + tuning.RecoveryDelay));
        Bloom = TowardZero(Bloom, delta * tuning.BloomRecoveryPerSecond);
        Pitch = TowardZero(Pitch, delta * tuning.RecoilRecoveryPerSecond);
        Yaw = TowardZero(Yaw, delta * tuning.RecoilRecoveryPerSecond);
        lastUpdate = now;
    }

    public void RecordShot(double now, float aim, float lateralSample, BallisticsTuning tuning)
    {
        Advance(now, tuning);
        if (!double.IsFinite(now)) return;
        // Aim 0 keeps full recoil and aim 1 applies AimRecoilScale; for example, 0.65 at half aim
        // gives 1 + (-0.35)(0.5) = 0.825.
        var recoilScale = 1f + (tuning.AimRecoilScale - 1f) * Unit(aim);
        Bloom = Math.Clamp(Bloom + tuning.BloomPerShot, 0f, 1f);
        Pitch = Math.Clamp(Pitch + tuning.PitchPerShot * recoilScale, 0f, tuning.MaxPitch);
        // The lateral sample is clamped to -1..1, with non-finite values treated as 0, so yaw can
        // swing either way but stays within ±MaxYaw.
        Yaw = Math.Clamp(Yaw + Math.Clamp(Finite(lateralSample), -1f, 1f) * tuning.YawPerShot * recoilScale,
            -tuning.MaxYaw, tuning.MaxYaw);
        lastShot = now;
    }

    public BallisticsSample Sample(float aim, BallisticsTuning tuning)
    {
        var optic = Unit(aim);
        // Bloom is a 0..1 fraction scaled by a ceiling blended from hip to aim degrees. For
        // example, the sniper at full aim with bloom 0.5 gives 0.06 degrees.
        var ceiling = tuning.HipBloomDegrees + (tuning.AimBloomDegrees - tuning.HipBloomDegrees) * optic;
        return new BallisticsSample(Pitch, Yaw, Bloom * ceiling);
    }

    internal static float Unit(float value) => Math.Clamp(Finite(value), 0f, 1f);

    private static float Finite(float value) => float.IsFinite(value) ? value : 0f;

    /// <summary>
    /// Shrinks the magnitude by the amount without crossing zero; a negative amount counts as zero.
    /// </summary>
    private static float TowardZero(float value, float amount) =>
        Math.Sign(value) * Math.Max(0f, Math.Abs(value) - Math.Max(0f, amount));
}
