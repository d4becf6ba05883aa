// Stand-in for the game's loaded scene and its frame: the objects the game has loaded when the mod runs,
// the per-frame calls the game makes, and the player actions that the mod's jobs need.
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet.Connection;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Object = UnityEngine.Object;

namespace Il2CppScheduleOne.StandIn
{
    public sealed class StandInScene
    {
        public const string PistolPath = "Weapons/M1911/M1911";

        public Registry Registry;
        public LevelManager LevelManager;
        public ShopInterface Shop;
        public Player LocalPlayer;
        public PlayerInventory Inventory;
        public PlayerCamera PlayerCamera;
        public ViewmodelAvatar Viewmodel;
        public AudioManager AudioManager;
        public List<NPC> Npcs = new();

        /// <summary>
        /// Unloads the previous scene and loads this one. The local player is the host unless
        /// <paramref name="host"/> is false; a client's session also holds the host's player.
        /// </summary>
        public static StandInScene Build(bool host = true)
        {
            Object.UnloadScene();
            Player.Local = null;
            Player.PlayerList.Clear();
            NPCManager.NPCRegistry.Clear();
            GameInput.Clear();
            var scene = new StandInScene();
            var pistol = Resources.Load<IntegerItemDefinition>(PistolPath) ?? LoadResources();

            var managers = new GameObject("Managers");
            scene.Registry = managers.AddComponent<Registry>();
            scene.Registry.AddToRegistry(pistol);
            scene.Registry.AddToRegistry(((Equippable_RangedWeapon)pistol.Equippable).Magazine);
            managers.AddComponent<LoadManager>().IsGameLoaded = true;
            scene.LevelManager = managers.AddComponent<LevelManager>();
            scene.LevelManager.Unlockables[pistol.RequiredRank] = new List<Unlockable> { new(pistol.RequiredRank, pistol.Name, null) };
            scene.AudioManager = managers.AddComponent<AudioManager>();
            managers.AddComponent<PauseMenu>();
            var hud = managers.AddComponent<HUD>();
            hud.fpsLabel = Child(managers.transform, "FPS", Vector3.zero).gameObject.AddComponent<Text>();
            hud.fpsLabel.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            scene.Shop = BuildShop(pistol);
            new GameObject("Stan").AddComponent<Stan>().ShopInterface = scene.Shop;

            scene.LocalPlayer = scene.AddPlayer("Local player", Vector3.zero, host ? 0 : 1, host, local: true);
            if (!host) scene.AddPlayer("Host player", new Vector3(-3f, 0f, 2f), 0, false, local: false);
            scene.Inventory = scene.LocalPlayer.gameObject.AddComponent<PlayerInventory>();
            scene.PlayerCamera = scene.LocalPlayer.gameObject.AddComponent<PlayerCamera>();
            var camera = Child(scene.LocalPlayer.transform, "Camera", new Vector3(0f, 1.6f, 0f)).gameObject.AddComponent<Camera>();
            camera.fieldOfView = scene.PlayerCamera.DefaultFOV;
            scene.PlayerCamera.Camera = camera;
            scene.Viewmodel = Child(camera.transform, "Viewmodel", Vector3.zero).gameObject.AddComponent<ViewmodelAvatar>();
            scene.Viewmodel.Avatar = BuildAvatar(scene.Viewmodel.transform, new Vector3(0f, -1.5f, 0f));

            foreach (var (name, distance) in new[] { ("Nearby NPC", 10f), ("Distant NPC", 120f), ("NPC behind", -120f) })
            {
                var npc = new GameObject(name).AddComponent<NPC>();
                npc.transform.position = new Vector3(0f, 0f, distance);
                npc.Avatar = BuildAvatar(npc.transform, Vector3.zero);
                NPCManager.NPCRegistry.Add(npc);
                scene.Npcs.Add(npc);
            }
            return scene;
        }

        /// <summary>Another player of the session, owned by the given client connection.</summary>
        public Player AddRemotePlayer(int clientId)
            => AddPlayer("Player " + clientId, new Vector3(2f * clientId, 0f, 3f), clientId, LocalPlayer.IsServer, local: false);

        /// <summary>Advances time and makes the calls the game makes in one frame.</summary>
        public void Frame(float deltaTime = 1f / 60f)
        {
            // Frame values are written by hand here, while Unity's Time properties are read-only
            // and set by the engine. deltaTime is scaled by timeScale but not capped at
            // Time.maximumDeltaTime as Unity caps it, so Frame(1f) at timeScale 1 moves Time.time
            // on by a full second.
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            // Only these calls stand for the frame's update step: the held ranged weapon's
            // UpdateInput, each registered NPC avatar's UpdateAnimationActive and the MelonLoader
            // host's update. Unity instead calls Update on every active, enabled script that
            // defines it.
            if (Inventory.Equippable is Equippable_RangedWeapon weapon && weapon != null && weapon.isActiveAndEnabled) weapon.UpdateInput();
            foreach (var npc in NPCManager.NPCRegistry)
                if (npc != null && npc.Avatar != null) npc.Avatar.UpdateAnimationActive();
            MelonLoaderHost.Update();
            // Only AvatarAnimation components and the viewmodel get a late update, and they get it
            // after all the update calls, as LateUpdate follows Update in Unity. No other script
            // gets one.
            foreach (var animation in Resources.FindObjectsOfTypeAll<AvatarAnimation>())
                if (animation.isActiveAndEnabled) animation.LateUpdate();
            Viewmodel.SetBoneTransforms();
            Viewmodel.LateUpdate();
        }

        public void RunFor(float seconds, float deltaTime = 1f / 60f)
        {
            for (var elapsed = 0f; elapsed < seconds; elapsed += deltaTime) Frame(deltaTime);
        }

        /// <summary>Holds the item: its equippable in the hand, and its avatar equippable shown to everyone.</summary>
        public Equippable Equip(string itemId)
        {
            Unequip();
            var definition = (StorableItemDefinition)Registry.GetItem(itemId);
            var equippable = Object.Instantiate(definition.Equippable.gameObject, PlayerCamera.Camera.transform, false).GetComponent<Equippable>();
            Inventory.Equippable = equippable;
            equippable.Equip(definition is IntegerItemDefinition counted
                ? new IntegerItemInstance(definition, counted.DefaultValue)
                : new ItemInstance(definition));
            var avatarPath = (equippable as Equippable_RangedWeapon)?.AvatarEquippable?.AssetPath;
            if (avatarPath != null) LocalPlayer.SendEquippable_Networked(avatarPath);
            return equippable;
        }

        public void Unequip()
        {
            var held = Inventory.Equippable;
            if (held == null) return;
            Inventory.Equippable = null;
            held.Unequip();
            LocalPlayer.SendEquippable_Networked(string.Empty);
        }

        public void Reload() => (Inventory.Equippable as Equippable_RangedWeapon)?.Reload();

        /// <summary>The listing row's add button: it adds only what the row allows.</summary>
        public bool AddToCart(string itemId, int quantity = 1)
        {
            var row = Row(itemId);
            if (!row.CanAddToCart()) return false;
            Shop.Cart.AddItem(row.Listing, quantity);
            return Shop.Cart.GetCartCount(row.Listing) > 0;
        }

        /// <summary>Checks out; true when items reached the inventory.</summary>
        public bool Buy()
        {
            var before = Inventory.Items.Count;
            Shop.Cart.Buy();
            return Inventory.Items.Count > before;
        }

        /// <summary>Reaches the rank and returns what the rank-up screen names for it.</summary>
        public List<string> RankUp(ERank rank, int tier)
        {
            LevelManager.Rank = rank;
            LevelManager.Tier = tier;
            Shop.RefreshUnlockStatus();
            return LevelManager.Unlockables.TryGetValue(new FullRank(rank, tier), out var unlocks)
                ? unlocks.Select(unlock => unlock.Title).ToList()
                : new List<string>();
        }

        public ListingUI Row(string itemId) => Shop.listingUI.FirstOrDefault(ui => ui.Listing.Item.ID == itemId);

        private Player AddPlayer(string name, Vector3 position, int clientId, bool server, bool local)
        {
            var player = new GameObject(name).AddComponent<Player>();
            player.transform.position = position;
            // Spawn state and ownership are assigned directly here. In FishNet these properties
            // are read-only and follow from spawning the object over the network.
            player.IsSpawned = true;
            player.IsServer = server;
            player.IsOwner = local;
            player.Owner = new NetworkConnection { ClientId = clientId };
            player.Avatar = BuildAvatar(player.transform, Vector3.zero);
            Player.PlayerList.Add(player);
            if (local) Player.Local = player;
            return player;
        }

        private static ShopInterface BuildShop(IntegerItemDefinition pistol)
        {
            var shop = new GameObject("ArmsDealerInterface").AddComponent<ShopInterface>();
            shop.ListingContainer = new GameObject("ListingContainer").AddComponent<RectTransform>();
            shop.ListingContainer.SetParent(shop.transform, false);
            shop.Cart = Child(shop.transform, "Cart", Vector3.zero).gameObject.AddComponent<Cart>();
            shop.DetailPanel = Child(shop.transform, "DetailPanel", Vector3.zero).gameObject.AddComponent<DetailPanel>();
            shop.DetailPanel.Panel = new GameObject("Panel").AddComponent<RectTransform>();
            shop.DetailPanel.Panel.SetParent(shop.DetailPanel.transform, false);
            shop.DetailPanel.PriceLabel = Child(shop.DetailPanel.Panel, "Price", Vector3.zero).gameObject.AddComponent<Text>();
            shop.DetailPanel.Panel.gameObject.SetActive(false);
            foreach (var item in new[] { pistol, ((Equippable_RangedWeapon)pistol.Equippable).Magazine })
            {
                var listing = new ShopListing { name = item.Name, Item = item, RestockRate = ShopListing.ERestockRate.Never };
                shop.Listings.Add(listing);
                listing.Initialize(shop);
                shop.CreateListingUI(listing);
            }
            return shop;
        }

        /// <summary>A humanoid with a left arm, its animation and its IK, as every avatar of the game has.</summary>
        private static Avatar BuildAvatar(Transform parent, Vector3 position)
        {
            var root = Child(parent, "Avatar", position).gameObject;
            var avatar = root.AddComponent<Avatar>();
            avatar.MiddleSpine = Child(root.transform, "MiddleSpine", new Vector3(0f, 1.2f, 0f));
            var upper = Child(avatar.MiddleSpine, "LeftUpperArm", new Vector3(-.2f, .3f, 0f));
            var lower = Child(upper, "LeftForearm", new Vector3(0f, -.28f, .05f));
            var hand = Child(lower, "LeftHand", new Vector3(0f, -.25f, .05f));
            // The humanoid bone mapping is set by hand on the animator here. In Unity,
            // Animator.isHuman is read-only, and GetBoneTransform reads bones through the
            // animator's humanoid avatar asset.
            var animator = root.AddComponent<Animator>();
            animator.isHuman = true;
            animator.SetBoneTransform(HumanBodyBones.LeftUpperArm, upper);
            animator.SetBoneTransform(HumanBodyBones.LeftLowerArm, lower);
            animator.SetBoneTransform(HumanBodyBones.LeftHand, hand);
            var ik = root.AddComponent<BipedIK>();
            ik.references.leftUpperArm = upper;
            ik.references.leftForearm = lower;
            ik.references.leftHand = hand;
            ik.solverLeftHand.SetChain(upper, lower, hand, root.transform);
            avatar.Animation = root.AddComponent<AvatarAnimation>();
            avatar.Animation._animator = animator;
            avatar.Animation._ikController = root.AddComponent<AvatarIKController>();
            avatar.Animation._ikController.BodyIK = ik;
            return avatar;
        }

        /// <summary>The game's loaded resources that the mod takes as templates.</summary>
        private static IntegerItemDefinition LoadResources()
        {
            var pistolAvatar = AvatarWeapon("Avatar/Equippables/M1911", .25f);
            AvatarWeapon("Avatar/Equippables/PumpShotgun", .8f);

            var magazine = Definition("m1911mag", "M1911 Magazine", 7, 20f, "M1911Mag");
            var magazineObject = Asset(new GameObject("M1911Mag_Equippable"));
            Model(magazineObject, "Model", .1f);
            magazine.Equippable = magazineObject.AddComponent<Equippable>();

            var pistol = Definition("m1911", "M1911", 7, 1000f, "M1911");
            var weaponObject = Asset(new GameObject("M1911_Equippable"));
            var weapon = weaponObject.AddComponent<Equippable_RangedWeapon>();
            weapon.Magazine = magazine;
            weapon.AvatarEquippable = pistolAvatar;
            var model = Child(weaponObject.transform, "M1911", Vector3.zero);
            Model(model.gameObject, "Frame", .2f);
            model.gameObject.AddComponent<Animation>().AddClip("M1911 Fire", .3f);
            Model(model.gameObject, "Magazine", .08f).localPosition = new Vector3(0f, -.05f, -.02f);
            Model(Child(model, "1911", Vector3.zero).gameObject, "Slide", .15f).localPosition = new Vector3(0f, .05f, 0f);
            pistol.Equippable = weapon;
            // Templates are registered under Resources paths while the program runs here. Unity's
            // Resources.Load only finds assets built into a Resources folder and has no call that
            // adds one at run time.
            Resources.Register(PistolPath, pistol);

            var rack = new GameObject("PumpShotgun_Equipped");
            // No sample data is set, so the clip is silent: 19845 samples at 44100 Hz in one
            // channel last 0.45 s.
            Child(rack.transform, "Cock sound", Vector3.zero).gameObject.AddComponent<AudioSource>().clip =
                AudioClip.Create("Pump rack", 19845, 1, 44100, false);
            Resources.Register("Weapons/Shotty/PumpShotgun_Equipped", rack);
            return pistol;
        }

        private static IntegerItemDefinition Definition(string id, string name, int count, float price, string storedName)
        {
            var definition = ScriptableObject.CreateInstance<IntegerItemDefinition>();
            definition.name = definition.ID = id;
            definition.Name = name;
            definition.DefaultValue = count;
            definition.BasePurchasePrice = price;
            definition.RequiresLevelToPurchase = true;
            definition.RequiredRank = new FullRank(ERank.Hoodlum, 1);
            definition.StoredItem = Asset(new GameObject(storedName + "_Stored")).AddComponent<Il2CppScheduleOne.Storage.StoredItem>();
            Model(definition.StoredItem.gameObject, "Model", .2f);
            return definition;
        }

        /// <summary>A prefab of the game's: it outlives scene changes.</summary>
        private static GameObject Asset(GameObject prefab)
        {
            Resources.Register("Prefabs/" + prefab.name, prefab);
            return prefab;
        }

        private static AvatarRangedWeapon AvatarWeapon(string path, float length)
        {
            var root = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
            var weapon = root.AddComponent<AvatarRangedWeapon>();
            weapon.AssetPath = path;
            weapon.AlignmentPoint = Child(root.transform, "AlignmentPoint", new Vector3(0f, 0f, .05f));
            weapon.MuzzlePoint = Child(root.transform, "MuzzlePoint", new Vector3(0f, .1f, length));
            Model(root, "Model", length);
            Resources.Register(path, root);
            return weapon;
        }

        /// <summary>A visible part of a model: a renderer on a child, scaled to the part's size.</summary>
        private static Transform Model(GameObject parent, string name, float size)
        {
            var part = Child(parent.transform, name, Vector3.zero);
            part.localScale = new Vector3(size * .3f, size * .5f, size);
            part.gameObject.AddComponent<MeshRenderer>();
            return part;
        }

        private static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }
    }
}
