/*
 * Stops the shop from selling arsenal items while ArsenalNetworkSession.CanPurchase is false, by
 * patching the cart and the listing UI with Harmony. Initialize must run once with a Harmony
 * instance before any gate takes effect. Every check funnels through IsBlocked, which blocks only
 * listings whose item ID is an arsenal ID. Prefixes veto adds, quantity increases and purchases.
 * Postfixes override the checkout and add-to-cart results and disable the listing's buttons.
 */
using HarmonyLib;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleIEndgameArsenal;

internal static class ArsenalShopGate
{
    internal static void Initialize(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(Cart), nameof(Cart.CanCheckout)),
            postfix: new HarmonyMethod(typeof(ArsenalShopGate), nameof(AfterCanCheckout)));
        harmony.Patch(
            AccessTools.Method(typeof(Cart), nameof(Cart.Buy)),
            prefix: new HarmonyMethod(typeof(ArsenalShopGate), nameof(BeforeBuy)));
        harmony.Patch(
            AccessTools.Method(typeof(Cart), nameof(Cart.AddItem)),
            prefix: new HarmonyMethod(typeof(ArsenalShopGate), nameof(BeforeAddItem)));
        harmony.Patch(
            AccessTools.Method(typeof(Cart), nameof(Cart.SetItemQuantity)),
            prefix: new HarmonyMethod(typeof(ArsenalShopGate), nameof(BeforeSetQuantity)));
        harmony.Patch(
            AccessTools.Method(typeof(ListingUI), nameof(ListingUI.CanAddToCart)),
            postfix: new HarmonyMethod(typeof(ArsenalShopGate), nameof(AfterCanAdd)));
        harmony.Patch(
            AccessTools.Method(typeof(ListingUI), nameof(ListingUI.UpdateButtons)),
            postfix: new HarmonyMethod(typeof(ArsenalShopGate), nameof(AfterUpdateButtons)));
    }

    /// <summary>
    /// A listing with no item is never blocked, so null listings from the patched UI pass through
    /// unchanged.
    /// </summary>
    private static bool IsBlocked(ShopListing? listing)
    {
        return listing?.Item != null &&
               RegistryAndShop.IsArsenalId(listing.Item.ID) &&
               !ArsenalNetworkSession.CanPurchase;
    }

    /// <summary>
    /// Returns true only when purchasing is off and the cart holds at least one arsenal listing
    /// with a positive quantity; entries at zero quantity are ignored.
    /// </summary>
    private static bool HasBlockedItems(Cart? cart)
    {
        if (ArsenalNetworkSession.CanPurchase || cart?.cartDictionary == null) return false;
        var entries = cart.cartDictionary.GetEnumerator();
        while (entries.MoveNext())
        {
            var entry = entries.Current;
            if (entry.Value > 0 && IsBlocked(entry.Key))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The first argument, a string passed by reference, is overwritten with the session's
    /// unavailable reason whenever checkout is refused.
    /// </summary>
    private static void AfterCanCheckout(Cart __instance, ref string? __0, ref bool __result)
    {
        if (!HasBlockedItems(__instance)) return;
        __0 = ArsenalNetworkSession.UnavailableReason;
        __result = false;
    }

    /// <summary>
    /// Returning false skips the original Buy; UpdateProblem runs first so the cart refreshes
    /// whatever problem state it shows.
    /// </summary>
    private static bool BeforeBuy(Cart __instance)
    {
        if (!HasBlockedItems(__instance)) return true;
        __instance.UpdateProblem();
        return false;
    }

    /// <summary>
    /// Non-positive quantities always pass, so arsenal items can still be removed while purchasing
    /// is blocked.
    /// </summary>
    private static bool BeforeAddItem(ShopListing __0, int __1) => __1 <= 0 || !IsBlocked(__0);

    /// <summary>
    /// For a blocked listing only a quantity no larger than the current cart count passes; for
    /// example, lowering 3 to 1 is allowed, but raising 1 to 2 is skipped.
    /// </summary>
    private static bool BeforeSetQuantity(Cart __instance, ShopListing __0, int __1)
    {
        return !IsBlocked(__0) || __1 <= __instance.GetCartCount(__0);
    }

    private static void AfterCanAdd(ListingUI __instance, ref bool __result)
    {
        if (IsBlocked(__instance?.Listing)) __result = false;
    }

    /// <summary>
    /// Runs after the game sets its own button state, so disabling the buttons here overrides it.
    /// </summary>
    private static void AfterUpdateButtons(ListingUI __instance)
    {
        if (!IsBlocked(__instance?.Listing)) return;
        if (__instance.BuyButton != null) __instance.BuyButton.interactable = false;
        if (__instance.AddItemButton != null) __instance.AddItemButton.interactable = false;
    }
}
