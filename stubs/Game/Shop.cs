// Stand-in for the game's shop UI (listings, cart, detail panel), its NPCs and the HUD.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace Il2CppScheduleOne.UI.Shop
{
    public class ShopListing : Il2CppSystem.Object
    {
        public enum ERestockRate { Daily, Weekly, Never }

        public string name;
        public StorableItemDefinition Item;
        public bool OverridePrice;
        public float OverriddenPrice;
        public bool LimitedStock;
        public int DefaultStock;
        public ERestockRate RestockRate;
        public bool CanBeDelivered;
        public bool ConditionalVisibility;
        public ShopInterface Shop;

        public float Price => OverridePrice ? OverriddenPrice : Item.BasePurchasePrice;

        public void Initialize(ShopInterface shop) => Shop = shop;
    }

    public class ListingUI : MonoBehaviour
    {
        public ShopListing Listing;
        public Image Icon;
        public Text PriceLabel;
        public Button BuyButton;
        public Button AddItemButton;
        public GameObject LockedContainer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAddToCart() => Listing?.Item != null && Listing.Item.IsUnlocked;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateButtons()
        {
            var can = CanAddToCart();
            BuyButton.interactable = can;
            AddItemButton.interactable = can;
        }

        public void UpdatePrice() => PriceLabel.text = FormatPrice(Listing.Price);

        public void UpdateLockStatus() => LockedContainer.SetActive(!Listing.Item.IsUnlocked);

        public static string FormatPrice(float price) => "$" + price.ToString("N0", CultureInfo.InvariantCulture);
    }

    public class DetailPanel : MonoBehaviour
    {
        public RectTransform Panel;
        public Text PriceLabel;
        public ListingUI _listingUI;

        public void Open(ListingUI listing)
        {
            _listingUI = listing;
            PriceLabel.text = ListingUI.FormatPrice(listing.Listing.Price);
            Panel.gameObject.SetActive(true);
        }
    }

    public class CartEntry : Il2CppSystem.Object
    {
        public ShopListing Listing;
        public int Quantity;
        public float Price;

        public void UpdatePrice() => Price = Listing.Price;
    }

    public class Cart : MonoBehaviour
    {
        public Dictionary<ShopListing, int> cartDictionary = new();
        public List<CartEntry> cartEntries = new();
        public float Total;
        public string Problem = "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanCheckout(out string reason)
        {
            reason = cartDictionary.Count == 0 ? "Your cart is empty." : "";
            return cartDictionary.Count > 0;
        }

        /// <summary>Moves the cart's items into the player's inventory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Buy()
        {
            if (!CanCheckout(out _)) return;
            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            foreach (var entry in cartEntries)
                for (var i = 0; i < entry.Quantity; i++) inventory.Items.Add(new ItemInstance(entry.Listing.Item));
            cartDictionary.Clear();
            cartEntries.Clear();
            UpdateTotal();
            UpdateProblem();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItem(ShopListing listing, int quantity) => SetCount(listing, GetCartCount(listing) + quantity);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetItemQuantity(ShopListing listing, int quantity) => SetCount(listing, quantity);

        public int GetCartCount(ShopListing listing) => cartDictionary.TryGetValue(listing, out var count) ? count : 0;

        public void RemoveListing(ShopListing listing)
        {
            cartDictionary.Remove(listing);
            cartEntries.RemoveAll(entry => entry.Listing == listing);
            UpdateTotal();
            UpdateProblem();
        }

        public void UpdateTotal() => Total = cartEntries.Sum(entry => entry.Price * entry.Quantity);

        public void UpdateProblem() => Problem = CanCheckout(out var reason) ? "" : reason;

        private void SetCount(ShopListing listing, int count)
        {
            if (count <= 0) { RemoveListing(listing); return; }
            cartDictionary[listing] = count;
            var entry = cartEntries.FirstOrDefault(existing => existing.Listing == listing);
            if (entry == null) cartEntries.Add(entry = new CartEntry { Listing = listing });
            entry.Quantity = count;
            entry.UpdatePrice();
            UpdateTotal();
            UpdateProblem();
        }
    }

    public class ShopInterface : MonoBehaviour
    {
        public List<ShopListing> Listings = new();
        public RectTransform ListingContainer;
        public Cart Cart;
        public DetailPanel DetailPanel;
        public List<ListingUI> listingUI = new();

        public ShopListing GetListing(string id) => Listings.FirstOrDefault(listing => listing?.Item?.ID == id);

        public void CreateListingUI(ShopListing listing)
        {
            var row = new GameObject(listing.name);
            row.transform.SetParent(ListingContainer, false);
            var ui = row.AddComponent<ListingUI>();
            ui.Listing = listing;
            ui.Icon = Child(row, "Icon").AddComponent<Image>();
            ui.Icon.sprite = listing.Item.Icon;
            ui.PriceLabel = Child(row, "Price").AddComponent<Text>();
            ui.BuyButton = Child(row, "Buy").AddComponent<Button>();
            ui.AddItemButton = Child(row, "Add").AddComponent<Button>();
            ui.LockedContainer = Child(row, "Locked");
            listingUI.Add(ui);
            ui.UpdatePrice();
            ui.UpdateLockStatus();
            ui.UpdateButtons();
        }

        public void RefreshUnlockStatus()
        {
            foreach (var ui in listingUI)
            {
                ui.UpdateLockStatus();
                ui.UpdateButtons();
            }
        }

        /// <summary>Shows a row for every listing that has an item.</summary>
        public void RefreshShownItems()
        {
            foreach (var ui in listingUI) ui.gameObject.SetActive(ui.Listing?.Item != null);
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public Avatar Avatar;
        public bool IsActive = true;
    }

    public class Stan : NPC
    {
        public UI.Shop.ShopInterface ShopInterface;
    }

    public static class NPCManager
    {
        public static List<NPC> NPCRegistry = new();
    }
}

namespace Il2CppScheduleOne.UI
{
    public sealed class HUD : Singleton<HUD>
    {
        public Text fpsLabel;
    }

    public sealed class PauseMenu : Singleton<PauseMenu>
    {
        public bool IsPaused;
    }
}
