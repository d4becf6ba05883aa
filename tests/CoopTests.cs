/*
 * Drives the mod's co-op layer through test scenes. A host keeps arsenal purchases blocked until a
 * peer sends a Hello from the connection that owns it, carrying this build's fingerprint. The host
 * then answers with a Snapshot of prices, and the client accepts it only when it echoes the
 * client's own nonce, has the same fingerprint and carries a newer revision. Other tests cover
 * rebuilding a remote avatar's held gun when a peer becomes ready, reload messages ordered by
 * sequence, a blocked cart, the Pulse easing curve, and the wire codec's round trip and refusals.
 * Messages are built with ArsenalNetworkProtocol.Encode and injected through the player's RPC
 * reader or receive logic, so they take the same path as network traffic.
 */
using System;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Transporting;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;

namespace ScheduleIEndgameArsenal.Tests;

public class CoopTests
{
    // The protocol's constants, as a peer running the same build speaks them.
    private const string Key = "jdoe.endgamearsenal.protocol1";
    /// <summary>
    /// A fixed host nonce for the snapshots the tests build; like every nonce and fingerprint on
    /// the wire it is 32 lowercase hex characters, which the decode test requires.
    /// </summary>
    private const string HostNonce = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// The mod assembly's module version id, formatted as 32 hex digits without hyphens; the client
    /// test shows the mod sends exactly this as its Hello fingerprint.
    /// </summary>
    private static readonly string Fingerprint = typeof(ArsenalMod).Assembly.ManifestModule.ModuleVersionId.ToString("N");

    /// <summary>
    /// The default client nonce is the one the host must echo back as the snapshot's ClientNonce.
    /// </summary>
    private static string Hello(string nonce = "fedcba9876543210fedcba9876543210")
        => ArsenalNetworkProtocol.Encode(new ArsenalNetMessage(ArsenalNetKind.Hello, nonce, Fingerprint));

    /// <summary>
    /// Builds a Snapshot with three settings rows, where row 1 is the M4's, holding m4Price and an
    /// ammo price of 22. A null fingerprint stands for this build's, and revision defaults to 1 so
    /// a test can follow it with equal, older and newer ones.
    /// </summary>
    private static string Snapshot(string nonce, float m4Price, int revision = 1, string fingerprint = null) =>
        ArsenalNetworkProtocol.Encode(new ArsenalNetMessage(ArsenalNetKind.Snapshot, nonce, fingerprint ?? Fingerprint,
            HostNonce, revision, [new(0, 1, 111f, 11f), new(0, 1, m4Price, 22f), new(0, 1, 333f, 33f)]));

    /// <summary>A value that the remote client sent, handed to the host as its networking does.</summary>
    private static void FromClient(Player remote, string key, string wire)
        => remote.RpcReader___Server_SendValue_3589193952(new PooledReader(key, wire, false), Channel.Reliable, remote.Owner);

    [Fact]
    public void HostBlocksArsenalPurchasesUntilTheClientsHelloThenSendsItsPrices()
    {
        // The peer has joined but sent no Hello yet, so every way of buying an arsenal item is
        // refused even at the top rank.
        var scene = Game.Scene(host: true);
        var remote = scene.AddRemotePlayer(1);
        scene.RankUp(ERank.Kingpin, 5);
        scene.RunFor(.3f);
        Assert.False(scene.Row("eg_m4").BuyButton.interactable);
        Assert.False(scene.Row("eg_m4").CanAddToCart());
        Assert.False(scene.AddToCart("eg_m4"));
        Assert.False(scene.Buy());

        // Neither a Hello of another build nor one carried by a connection that does not own the player counts.
        FromClient(remote, Key, ArsenalNetworkProtocol.Encode(new(ArsenalNetKind.Hello, HostNonce, "00000000000000000000000000000000")));
        remote.RpcReader___Server_SendValue_3589193952(new PooledReader(Key, Hello(), false), Channel.Reliable,
            new Il2CppFishNet.Connection.NetworkConnection { ClientId = 1 });
        // Neither message drew a reply, so neither counted as the peer's Hello.
        Assert.Empty(remote.Owner.Outbox);
        FromClient(remote, "other.key", "kept");
        FromClient(remote, Key, Hello());
        // Only the game's own traffic reaches its value logic.
        Assert.Equal("kept", remote.Values["other.key"]);
        Assert.False(remote.Values.ContainsKey(Key));
        // The accepted Hello gets exactly one reply on the same key: a Snapshot that echoes the
        // client's nonce and carries the host's live M4 and M4-ammo prices in row 1.
        var (key, wire) = Assert.Single(remote.Owner.Outbox);
        Assert.Equal(Key, key);
        Assert.True(ArsenalNetworkProtocol.TryDecode(wire, out var snapshot));
        Assert.Equal(ArsenalNetKind.Snapshot, snapshot.Kind);
        Assert.Equal("fedcba9876543210fedcba9876543210", snapshot.ClientNonce);
        Assert.Equal(Fingerprint, snapshot.Fingerprint);
        Assert.Equal(scene.Shop.GetListing("eg_m4").Price, snapshot.Settings[1].Price);
        Assert.Equal(scene.Shop.GetListing("eg_m4_ammo").Price, snapshot.Settings[1].AmmoPrice);

        scene.Frame();
        scene.Frame();
        Assert.True(scene.Row("eg_m4").BuyButton.interactable);
        Assert.True(scene.AddToCart("eg_m4"));
        Assert.True(scene.Buy());
    }

    [Fact]
    public void ClientSendsHelloAndTakesOnlyAMatchingNewerSnapshot()
    {
        // As a client, exactly one message has gone out by the time the rank-up is done, its
        // Hello, and purchases stay refused until a snapshot arrives.
        var scene = Game.Scene(host: false);
        scene.RankUp(ERank.Kingpin, 5);
        var (key, wire) = Assert.Single(scene.LocalPlayer.Outbox);
        Assert.Equal(Key, key);
        Assert.True(ArsenalNetworkProtocol.TryDecode(wire, out var hello));
        Assert.Equal(ArsenalNetKind.Hello, hello.Kind);
        Assert.Equal(Fingerprint, hello.Fingerprint);
        Assert.False(scene.AddToCart("eg_m4"));

        // The snapshot must echo the nonce the client put in its Hello.
        var nonce = hello.ClientNonce;
        // Revision 1 is the first snapshot, so it is taken: after a short run the M4 costs 12345
        // and its ammo costs 22, the second price of row 1.
        scene.LocalPlayer.RpcLogic___ReceiveValue_3895153758(Key, Snapshot(nonce, 12345f));
        scene.RunFor(.1f);
        var listing = scene.Shop.GetListing("eg_m4");
        Assert.Equal(12345f, listing.Price);
        Assert.Equal(22f, scene.Shop.GetListing("eg_m4_ammo").Price);
        // The arsenal message is handled here and never kept among the player's values.
        Assert.False(scene.LocalPlayer.Values.ContainsKey(Key));
        Assert.True(scene.AddToCart("eg_m4"));
        Assert.True(scene.Buy());

        // Each snapshot is refused for one reason: a different fingerprint, another client nonce,
        // a revision equal to the one held (1), or an older one (0). The price stays 12345 after
        // every one of them.
        foreach (var refused in new[]
        {
            Snapshot(nonce, 222f, 2, "00000000000000000000000000000000"),
            Snapshot("11111111111111111111111111111111", 222f, 2),
            Snapshot(nonce, 222f, 1),
            Snapshot(nonce, 222f, 0),
        })
        {
            scene.LocalPlayer.RpcLogic___ReceiveValue_3895153758(Key, refused);
            scene.RunFor(.1f);
            Assert.Equal(12345f, listing.Price);
        }
        // The same change under a newer revision is taken, so the refusals above were for their one field.
        scene.LocalPlayer.RpcLogic___ReceiveValue_3895153758(Key, Snapshot(nonce, 222f, 2));
        scene.RunFor(.1f);
        Assert.Equal(222f, listing.Price);
    }

    [Fact]
    public void HeldM4ShowsOnTheShotgunRigAndIsReplayedWhenAPeerBecomesReady()
    {
        // The remote avatar equips the arsenal's asset path. The gun it gets is a clone of the
        // native PumpShotgun rig that keeps the arsenal path, carries the M4 model as a child,
        // hides the rig's own Model renderer and takes the M4's stats.
        var scene = Game.Scene(host: true);
        var remote = scene.AddRemotePlayer(1);
        remote.Avatar.SetEquippable("EndgameArsenal/eg_m4");
        var held = Assert.IsType<AvatarRangedWeapon>(remote.Avatar.CurrentEquippable);
        Assert.Equal("PumpShotgun(Clone)", held.name);
        Assert.Equal("EndgameArsenal/eg_m4", held.AssetPath);
        var model = held.transform.Find("eg_m4_OriginalModel");
        Assert.NotNull(model);
        Assert.False(held.transform.Find("Model").GetComponent<MeshRenderer>().enabled);
        Assert.Equal(30, held.MagazineSize);
        Assert.Equal(62f, held.Damage);
        // A fire interval of .12 s gives 1 / .12 ≈ 8.333 shots per second, compared to three
        // decimals.
        Assert.Equal(1f / .12f, held.MaxFireRate, 3);
        Assert.Equal("ArsenalMuzzle", held.MuzzlePoint.name);
        // The muzzle point is a child of the M4 model, not of the native rig.
        Assert.Same(model, held.MuzzlePoint.parent);

        // The remote's Hello makes the host replay what the avatar holds: the old equippable goes
        // away and a new one with the same asset path and M4 model takes its place.
        FromClient(remote, Key, Hello());
        var replayed = remote.Avatar.CurrentEquippable;
        // held == null uses Unity's object equality, which is true for a destroyed object even
        // though the C# reference remains.
        Assert.True(held == null);
        Assert.NotNull(replayed);
        Assert.Equal("EndgameArsenal/eg_m4", replayed.AssetPath);
        Assert.NotNull(replayed.transform.Find("eg_m4_OriginalModel"));
    }

    [Fact]
    public void LocalReloadMovesTheAvatarsMagazineAndAnOlderSequenceIsIgnored()
    {
        var scene = Game.Scene(host: true);
        scene.Equip("eg_m4");
        scene.RunFor(.3f);
        var held = (AvatarRangedWeapon)scene.LocalPlayer.Avatar.CurrentEquippable;
        var magazine = held.transform.Find("eg_m4_OriginalModel/MagazineUpper");
        var rest = magazine.localPosition;

        // The reload takes 1.2 s; the magazine is out in the middle of it.
        scene.Reload();
        scene.RunFor(.4f);
        Assert.True(held.isReloading);
        Assert.NotEqual(rest, magazine.localPosition);
        // At .4 + .6 = 1.0 s the 1.2 s reload is still running; the next .25 s takes it to 1.25 s,
        // past its end.
        scene.RunFor(.6f);
        Assert.True(held.isReloading);
        // The end message, not the observer's own timeout half a second later, ends it.
        scene.RunFor(.25f);
        Assert.False(held.isReloading);
        Assert.Equal(rest, magazine.localPosition);

        // A second reload runs to completion within 1.3 s, leaving the magazine at rest.
        scene.Reload();
        scene.RunFor(1.3f);
        // A reload message for this gun with sequence 1, older than the latest already seen, is
        // ignored, so the magazine stays at rest .4 s later. Sequence 3 is newer and moves it out.
        held.ReceiveMessage("EA1:R+:eg_m4:1", new Il2CppSystem.Object(new Vector3(1.5f, 30, 0)));
        scene.RunFor(.4f);
        Assert.False(held.isReloading);
        Assert.Equal(rest, magazine.localPosition);
        held.ReceiveMessage("EA1:R+:eg_m4:3", new Il2CppSystem.Object(new Vector3(1.5f, 30, 0)));
        scene.RunFor(.4f);
        Assert.NotEqual(rest, magazine.localPosition);
    }

    [Fact]
    public void AReplayDuringAReloadStillShowsTheReload()
    {
        var scene = Game.Scene(host: true);
        scene.Equip("eg_m4");
        scene.RunFor(.3f);
        scene.Reload();
        scene.RunFor(.2f);
        // A peer becoming ready rebinds the held gun mid-reload; the reload's next resend shows on it again.
        FromClient(scene.AddRemotePlayer(1), Key, Hello());
        // The Hello arrived .2 s into the 1.2 s reload; .3 s later, at .5 s, the rebuilt gun
        // reports the reload too.
        scene.RunFor(.3f);
        Assert.True(((AvatarRangedWeapon)scene.LocalPlayer.Avatar.CurrentEquippable).isReloading);
    }

    [Fact]
    public void BlockedCartMayOnlyLowerArsenalItemsAndRefusesCheckoutWithTheReason()
    {
        var scene = Game.Scene(host: true);
        scene.RankUp(ERank.Kingpin, 5);
        var cart = scene.Shop.Cart;
        var m4 = scene.Shop.GetListing("eg_m4");
        // Two M4s and one native M1911 go into the cart before the peer joins.
        Assert.True(scene.AddToCart("eg_m4", 2));
        Assert.True(scene.AddToCart("m1911"));
        // A joining player without the mod blocks arsenal purchases.
        scene.AddRemotePlayer(1);
        scene.RunFor(.3f);

        // Checkout is refused with the session's reason, and the failed Buy leaves that same
        // reason as the cart's Problem.
        Assert.False(cart.CanCheckout(out var reason));
        Assert.Equal(ArsenalNetworkSession.UnavailableReason, reason);
        Assert.False(scene.Buy());
        Assert.Equal(ArsenalNetworkSession.UnavailableReason, cart.Problem);

        // While blocked, raising the M4 count is ignored through both SetItemQuantity (to 3) and
        // AddItem (+1), so it stays at 2. Lowering it to 1, then removing the last one with
        // AddItem(-1), is allowed.
        cart.SetItemQuantity(m4, 3);
        cart.AddItem(m4, 1);
        Assert.Equal(2, cart.GetCartCount(m4));
        cart.SetItemQuantity(m4, 1);
        Assert.Equal(1, cart.GetCartCount(m4));
        cart.AddItem(m4, -1);
        Assert.Equal(0, cart.GetCartCount(m4));
        // Native items were never blocked.
        Assert.True(scene.Buy());
    }

    [Fact]
    public void PulseIsZeroOutsideRisesHoldsAndFalls()
    {
        // Rises from .2 to .4, holds until .6 and falls by .8. Rise and fall use smoothstep 3x² −
        // 2x³, so x = .25 gives .1875 − .03125 = .15625.
        static float Pulse(float time) => RemotePartMotion.Pulse(time, .2f, .4f, .6f, .8f);
        // The pulse is already 0 at both ends, .2 and .8, not only outside them.
        Assert.Equal(0f, Pulse(.1f));
        Assert.Equal(0f, Pulse(.2f));
        Assert.Equal(0f, Pulse(.8f));
        Assert.Equal(0f, Pulse(.9f));
        // Smoothstep eases: a quarter of the way in gives 0.15625, halfway 0.5.
        Assert.Equal(.15625f, Pulse(.25f), 1e-4f);
        Assert.Equal(.5f, Pulse(.3f), 1e-4f);
        Assert.Equal(1f, Pulse(.4f));
        Assert.Equal(1f, Pulse(.5f));
        // The fall mirrors the rise: .7 is halfway down at .5, and at .75 the eased fall is 1 −
        // .84375 = .15625.
        Assert.Equal(.5f, Pulse(.7f), 1e-4f);
        Assert.Equal(.15625f, Pulse(.75f), 1e-4f);
        // A NaN time gives 0 rather than NaN.
        Assert.Equal(0f, Pulse(float.NaN));
    }

    [Fact]
    public void HelloAndSnapshotRoundTrip()
    {
        var hello = new ArsenalNetMessage(ArsenalNetKind.Hello, "fedcba9876543210fedcba9876543210", Fingerprint);
        Assert.True(ArsenalNetworkProtocol.TryDecode(ArsenalNetworkProtocol.Encode(hello), out var decoded));
        Assert.Equal(hello, decoded);

        // Rows at the edges the decoder accepts: a price of 0, an ammo price of 1E-05, the largest
        // price 1000000 and ammo price 100000, along with revision int.MaxValue.
        WeaponShopSettings[] settings = [new(0, 1, 0f, 1E-05f), new(3, 2, 12345.678f, .1f), new(10, 5, 1000000f, 100000f)];
        var snapshot = new ArsenalNetMessage(ArsenalNetKind.Snapshot, "fedcba9876543210fedcba9876543210", Fingerprint,
            HostNonce, 2147483647, settings);
        Assert.True(ArsenalNetworkProtocol.TryDecode(ArsenalNetworkProtocol.Encode(snapshot), out decoded));
        // Record equality compares the Settings arrays by reference. So the other members are
        // compared with Settings cleared, and the rows are compared element by element on the next
        // line.
        Assert.Equal(snapshot with { Settings = null }, decoded with { Settings = null });
        Assert.Equal(settings, decoded.Settings);
    }

    [Fact]
    public void DecodeRefusesEveryMalformedWire()
    {
        // Wire layout: EA1, a kind letter (H or S), the client nonce, for a snapshot the host
        // nonce, then the fingerprint, and for a snapshot a revision followed by exactly three
        // rows of four comma-separated values.
        const string c = "fedcba9876543210fedcba9876543210", f = "00112233445566778899aabbccddeeff";
        string Snap(string revision = "1", string m4 = "3,2,25000,150") => $"EA1|S|{c}|{HostNonce}|{f}|{revision}|0,1,5,5|{m4}|10,5,1,1";
        // The baseline snapshot and one with an exponent-form price both pass, so each wire below
        // differs from an accepted one in a single part.
        Assert.True(ArsenalNetworkProtocol.TryDecode(Snap(), out _));
        Assert.True(ArsenalNetworkProtocol.TryDecode(Snap(m4: "0,1,1E-05,0.5"), out _));
        // The refusals pin down the grammar. Revisions are plain digits with no leading zero,
        // sign, space or fraction, and no more than int.MaxValue. Prices have no bare dot, sign,
        // leading zero, NaN, Infinity, dangling exponent or separator. A row's first value is at
        // most 10 and its second is 1 to 5. Prices are not negative, at most 1000000, with ammo at
        // most 100000. A wire padded to 1025 characters is refused.
        foreach (var wire in new[]
        {
            null, "", "EA2|H|" + c + "|" + f, "ea1|H|" + c + "|" + f, "EA1|X|" + c + "|" + f, // schema and kind
            "EA1|H|" + c, "EA1|H|" + c + "|" + f + "|" + f, Snap() + "|1,1,1,1", Snap(m4: "3,2,25000"), Snap(m4: "3,2,1,1,1"), // field count
            "EA1|H|" + c.ToUpperInvariant() + "|" + f, "EA1|H|" + c[1..] + "|" + f, "EA1|H|" + c + "|" + f[1..] + "g", // identity
            Snap("01"), Snap("-1"), Snap("+1"), Snap(" 1"), Snap("1.0"), Snap("2147483648"), Snap("12345678901"), // integers
            Snap(m4: "3,2,.5,1"), Snap(m4: "3,2,5.,1"), Snap(m4: "3,2,+5,1"), Snap(m4: "3,2,05,1"), Snap(m4: "3,2,NaN,1"),
            Snap(m4: "3,2,Infinity,1"), Snap(m4: "3,2,1e,1"), Snap(m4: "3,2,1,1E+"), Snap(m4: "3,2,1_000,1"), // price grammar
            Snap(m4: "11,2,1,1"), Snap(m4: "3,0,1,1"), Snap(m4: "3,6,1,1"), Snap(m4: "3,2,-1,1"),
            Snap(m4: "3,2,1000000.01,1"), Snap(m4: "3,2,1,100000.01"), Snap(m4: "3,2,1e7,1"), // bounds
            Snap() + new string(' ', 1025 - Snap().Length), // wire length
        })
            Assert.False(ArsenalNetworkProtocol.TryDecode(wire, out _), wire);

        // The encoder holds to the same rules, so a host never sends what a client refuses.
        Assert.Throws<ArgumentException>(() => ArsenalNetworkProtocol.Encode(new(ArsenalNetKind.Hello, c.ToUpperInvariant(), f)));
        // Besides the uppercase nonce, Encode throws for a Hello carrying a host nonce, a snapshot
        // with one row instead of three, and a NaN price.
        Assert.Throws<ArgumentException>(() => ArsenalNetworkProtocol.Encode(new(ArsenalNetKind.Hello, c, f, HostNonce)));
        Assert.Throws<ArgumentException>(() => ArsenalNetworkProtocol.Encode(new(ArsenalNetKind.Snapshot, c, f, HostNonce, 1, [new(0, 1, 1f, 1f)])));
        Assert.Throws<ArgumentException>(() => ArsenalNetworkProtocol.Encode(new(ArsenalNetKind.Snapshot, c, f, HostNonce, 1,
            [new(0, 1, 1f, 1f), new(0, 1, float.NaN, 1f), new(0, 1, 1f, 1f)])));
    }
}
