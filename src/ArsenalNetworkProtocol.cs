/*
 * Defines a pipe-separated text format tagged with the schema EA1 for two message kinds: Hello,
 * carrying a client nonce and build fingerprint, and Snapshot, which adds a host nonce, a revision
 * and three weapon shop settings. Encode checks a message against the same bounds that decoding
 * uses and throws ArgumentException on any violation, while TryDecode returns false with a null
 * message for anything malformed. Identities must be 32 lowercase hex characters, integers must be
 * canonical digit strings, and prices must match a strict decimal grammar before being parsed and
 * range checked.
 */
using System;
using System.Globalization;

namespace ScheduleIEndgameArsenal;

/// <summary>Pure bounded wire format and validation for one co-op settings slot.</summary>
internal sealed record ArsenalNetMessage(
    ArsenalNetKind Kind,
    string ClientNonce,
    string Fingerprint,
    string? HostNonce = null,
    int Revision = 0,
    WeaponShopSettings[]? Settings = null);

internal static class ArsenalNetworkProtocol
{
    internal const string Schema = "EA1";
    internal const int MaximumWireLength = 1024;
    internal const int WeaponCount = 3;
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    internal static string Encode(ArsenalNetMessage message)
    {
        if (message == null || !IsIdentity(message.ClientNonce) || !IsIdentity(message.Fingerprint))
            throw new ArgumentException("A session nonce and matching-build fingerprint are required.", nameof(message));
        string wire;
        if (message.Kind == ArsenalNetKind.Hello)
        {
            if (message.HostNonce != null || message.Revision != 0 || message.Settings != null)
                throw new ArgumentException("Hello cannot carry host state or settings.", nameof(message));
            // A Hello encodes as exactly four fields, for example EA1|H|client nonce|fingerprint.
            wire = string.Join('|', Schema, "H", message.ClientNonce, message.Fingerprint);
        }
        else if (message.Kind == ArsenalNetKind.Snapshot)
        {
            if (!IsIdentity(message.HostNonce) || message.Revision < 0 || message.Settings?.Length != WeaponCount)
                throw new ArgumentException("Snapshot requires a host nonce, revision and exactly three weapon settings.",
                    nameof(message));
            // Snapshot fields are schema, kind, client nonce, host nonce, fingerprint and
            // revision, followed by one entry per weapon; decoding relies on this exact order and
            // on the count of nine.
            var values = new string[9];
            values[0] = Schema; values[1] = "S"; values[2] = message.ClientNonce; values[3] = message.HostNonce!;
            values[4] = message.Fingerprint;
            values[5] = message.Revision.ToString(Invariant);
            for (var index = 0; index < WeaponCount; index++)
            {
                var value = message.Settings[index];
                if (!IsValid(value)) throw new ArgumentException("Snapshot settings are outside supported bounds.", nameof(message));
                // Each weapon entry is rank,tier,price,ammo price, so rank 4, tier 2, price 1500
                // and ammo 25 give 4,2,1500,25; the round-trip R format keeps the float value
                // exact.
                values[6 + index] = string.Join(',',
                    value.Rank.ToString(Invariant), value.Tier.ToString(Invariant),
                    value.Price.ToString("R", Invariant), value.AmmoPrice.ToString("R", Invariant));
            }
            wire = string.Join('|', values);
        }
        else throw new ArgumentException("Unsupported Arsenal message kind.", nameof(message));
        // The limit is checked on the finished string, so a message can pass every field check and
        // still be rejected here.
        if (wire.Length > MaximumWireLength) throw new ArgumentException("Arsenal message exceeds the wire limit.", nameof(message));
        return wire;
    }

    internal static bool TryDecode(string? wire, out ArsenalNetMessage? message)
    {
        message = null;
        // Oversized input is rejected before splitting, which bounds the work done on incoming
        // text.
        if (string.IsNullOrEmpty(wire) || wire.Length > MaximumWireLength) return false;
        var values = wire.Split('|');
        if (values.Length < 2 || values[0] != Schema) return false;
        if (values[1] == "H")
        {
            if (values.Length != 4 || !IsIdentity(values[2]) || !IsIdentity(values[3])) return false;
            message = new ArsenalNetMessage(ArsenalNetKind.Hello, values[2], values[3]);
            return true;
        }
        // TryInteger accepts no sign, so a decoded revision is never negative, matching the Encode
        // rule.
        if (values[1] != "S" || values.Length != 9 || !IsIdentity(values[2]) || !IsIdentity(values[3]) ||
            !IsIdentity(values[4]) || !TryInteger(values[5], out var revision)) return false;
        var settings = new WeaponShopSettings[WeaponCount];
        for (var index = 0; index < settings.Length; index++)
        {
            var fields = values[6 + index].Split(',');
            if (fields.Length != 4 || !TryInteger(fields[0], out var rank) || !TryInteger(fields[1], out var tier) ||
                !TryPrice(fields[2], ArsenalSettingsPolicy.MaximumWeaponPrice, out var price) ||
                !TryPrice(fields[3], ArsenalSettingsPolicy.MaximumAmmoPrice, out var ammo)) return false;
            settings[index] = new WeaponShopSettings(rank, tier, price, ammo);
            // Parsing alone does not bound rank and tier, so each entry is also checked with
            // IsValid; a single bad entry rejects the whole snapshot.
            if (!IsValid(settings[index])) return false;
        }
        // On the wire the host nonce sits at index 3 and the fingerprint at index 4, which is why
        // values[4] is passed before values[3] to match the record's parameter order.
        message = new ArsenalNetMessage(ArsenalNetKind.Snapshot, values[2], values[4], values[3], revision, settings);
        return true;
    }

    private static bool IsIdentity(string? value)
    {
        // Exactly 32 characters drawn from 0-9 and a-f are required; uppercase hex or any other
        // length fails.
        if (value?.Length != 32) return false;
        foreach (var ch in value)
        {
            var isHex = ch is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!isHex) return false;
        }
        return true;
    }

    /// <summary>
    /// Rank must be 0 to 10 and tier 1 to 5, and both prices must be finite and between zero and
    /// their policy maximums.
    /// </summary>
    private static bool IsValid(WeaponShopSettings value) =>
        value.Rank is >= 0 and <= 10 && value.Tier is >= 1 and <= 5 &&
        float.IsFinite(value.Price) && value.Price is >= 0f and <= ArsenalSettingsPolicy.MaximumWeaponPrice &&
        float.IsFinite(value.AmmoPrice) && value.AmmoPrice is >= 0f and <= ArsenalSettingsPolicy.MaximumAmmoPrice;

    private static bool TryInteger(string? value, out int result)
    {
        result = 0;
        // Accepts 1 to 10 characters with no leading zero except the single string 0, so 0 and 42
        // pass while 007 fails; NumberStyles.None forbids signs and spaces, and TryParse still
        // rejects 10-digit values above int.MaxValue such as 2147483648.
        if (value?.Length is not (> 0 and <= 10) || value.Length > 1 && value[0] == '0') return false;
        return int.TryParse(value, NumberStyles.None, Invariant, out result);
    }

    private static bool TryPrice(string? value, float maximum, out float result)
    {
        result = 0f;
        // The text is parsed as a double and range checked first, then parsed again as a float,
        // which is the value returned.
        if (!IsDecimal(value) || !double.TryParse(value!, NumberStyles.Float, Invariant, out var parsed) ||
            !double.IsFinite(parsed) || parsed < 0d || parsed > maximum ||
            !float.TryParse(value, NumberStyles.Float, Invariant, out result) || !float.IsFinite(result)) return false;
        return result is >= 0f && result <= maximum;
    }

    private static bool IsDecimal(string? value)
    {
        // The grammar is an optional minus, then either a lone 0 or digits starting with 1 to 9,
        // an optional fraction with at least one digit, and an optional exponent with an optional
        // sign and at least one digit, up to 40 characters; 0.5 and 1E+15 pass, while 01, .5, 5.
        // and +5 fail.
        if (value is not { Length: > 0 and <= 40 }) return false;
        var index = value[0] == '-' ? 1 : 0;
        if (index == value.Length) return false;
        // A zero integer part is a single digit, so 00 stops here and then fails the final length
        // check.
        if (value[index] == '0') index++;
        else
        {
            if (value[index] is < '1' or > '9') return false;
            while (index < value.Length && value[index] is >= '0' and <= '9') index++;
        }
        if (index < value.Length && value[index] == '.')
        {
            var start = ++index;
            while (index < value.Length && value[index] is >= '0' and <= '9') index++;
            if (index == start) return false;
        }
        if (index < value.Length && value[index] is 'E' or 'e')
        {
            index++;
            if (index < value.Length && value[index] is '+' or '-') index++;
            var start = index;
            while (index < value.Length && value[index] is >= '0' and <= '9') index++;
            if (index == start) return false;
        }
        // Any leftover character, such as a second dot, means the text is not a single decimal.
        return index == value.Length;
    }
}
