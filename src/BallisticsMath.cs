/*
 * Turns an aim direction into a randomized shot direction. It first tilts the aim by the sample's
 * pitch and yaw, then picks a direction inside a cone of up to 45 degrees around that tilted ray,
 * using two inputs passed through BallisticsState.Unit. Zero-length or non-finite vectors fall
 * back to set axes so the result stays a unit vector.
 */
using System;
using System.Numerics;

namespace ScheduleIEndgameArsenal;

internal static class BallisticsMath
{
	private const float ToRadians = MathF.PI / 180f;
	public static Vector3 OffsetDirection(Vector3 nativeDirection, Vector3 cameraUp, BallisticsSample sample, float areaSample, float azimuthSample)
	{
		Vector3 forward = NormalizeOr(nativeDirection, Vector3.UnitZ);
		Vector3 right = Right(forward, cameraUp);
		Vector3 localUp = Vector3.Cross(forward, right);
		float pitch = sample.PitchDegrees * ToRadians;
		float yaw = sample.YawDegrees * ToRadians;
		var offset = forward * (MathF.Cos(pitch) * MathF.Cos(yaw)) + right * (MathF.Cos(pitch) * MathF.Sin(yaw)) + localUp * MathF.Sin(pitch);
		float cone = Math.Clamp(sample.BloomDegrees, 0f, 45f) * ToRadians;
		// The cosine is interpolated between 1 and cos(cone), which spreads evenly drawn inputs
		// over the cap's area. With a bloom of 0, cosine is 1 and ring is 0, so the tilted offset
		// is returned unchanged.
		float cosine = 1f - BallisticsState.Unit(areaSample) * (1f - MathF.Cos(cone));
		float ring = MathF.Sqrt(Math.Max(0f, 1f - cosine * cosine));
		float azimuth = BallisticsState.Unit(azimuthSample) * MathF.Tau;
		Vector3 spreadRight = Right(offset, cameraUp);
		Vector3 spreadUp = Vector3.Cross(offset, spreadRight);
		return NormalizeOr(offset * cosine + spreadRight * (ring * MathF.Cos(azimuth)) + spreadUp * (ring * MathF.Sin(azimuth)), forward);
	}
	private static Vector3 Right(Vector3 forward, Vector3 up)
	{
		var right = Vector3.Cross(up, forward);
		if (!Valid(right) || right.LengthSquared() < 0.000001f)
		{
			// When the up vector is parallel to forward, the cross product vanishes, so world up
			// or world X serves as the reference instead.
			right = Vector3.Cross(MathF.Abs(forward.Y) < 0.99f ? Vector3.UnitY : Vector3.UnitX, forward);
		}
		return Vector3.Normalize(right);
	}
	private static Vector3 NormalizeOr(Vector3 vector, Vector3 fallback) => Valid(vector) && vector.LengthSquared() >= 0.000001f ? Vector3.Normalize(vector) : fallback;
	private static bool Valid(Vector3 vector) => float.IsFinite(vector.X) && float.IsFinite(vector.Y) && float.IsFinite(vector.Z);
}
