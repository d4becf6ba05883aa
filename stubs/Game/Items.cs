// Stand-in for the game's item framework, storage and levelling: definitions, instances, ranks and unlockables.
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Levelling;
using UnityEngine;

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public class ItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public string Description;
        public Sprite Icon;
        public int StackLimit = 10;
        public bool UsableInFilters;
        public Equippable Equippable;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    using Il2CppScheduleOne.Core.Items.Framework;

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice;
        public bool RequiresLevelToPurchase;
        public FullRank RequiredRank;
        public Storage.StoredItem StoredItem;

        /// <summary>Compares the required rank with the player's rank.</summary>
        public bool IsUnlocked => !RequiresLevelToPurchase
            || Singleton<LevelManager>.Instance != null && Singleton<LevelManager>.Instance.GetFullRank() >= RequiredRank;
    }

    public class IntegerItemDefinition : StorableItemDefinition
    {
        public int DefaultValue;
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemInstance(ItemDefinition definition) => Definition = definition;
        public ItemDefinition Definition { get; }
        public string ID => Definition?.ID;
    }

    /// <summary>An item with a count, such as the rounds in a gun.</summary>
    public class IntegerItemInstance : ItemInstance
    {
        public IntegerItemInstance(ItemDefinition definition, int value) : base(definition) => Value = value;
        public int Value;
    }
}

namespace Il2CppScheduleOne.Storage
{
    public class StoredItem : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Levelling
{
    public enum ERank
    {
        Street_Rat, Hoodlum, Peddler, Hustler, Bagman, Enforcer, Shot_Caller, Block_Boss, Underlord, Baron, Kingpin
    }

    public struct FullRank : IEquatable<FullRank>, IComparable<FullRank>
    {
        public ERank Rank;
        public int Tier;

        public FullRank(ERank rank, int tier) { Rank = rank; Tier = tier; }

        public int CompareTo(FullRank other) => Rank != other.Rank ? Rank.CompareTo(other.Rank) : Tier.CompareTo(other.Tier);
        public bool Equals(FullRank other) => Rank == other.Rank && Tier == other.Tier;
        public override bool Equals(object obj) => obj is FullRank other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Rank, Tier);
        public override string ToString() => Rank + " " + Tier;

        public static bool operator ==(FullRank a, FullRank b) => a.Equals(b);
        public static bool operator !=(FullRank a, FullRank b) => !a.Equals(b);
        public static bool operator >=(FullRank a, FullRank b) => a.CompareTo(b) >= 0;
        public static bool operator <=(FullRank a, FullRank b) => a.CompareTo(b) <= 0;
        public static bool operator >(FullRank a, FullRank b) => a.CompareTo(b) > 0;
        public static bool operator <(FullRank a, FullRank b) => a.CompareTo(b) < 0;
    }

    /// <summary>What the rank-up screen names for a rank.</summary>
    public class Unlockable : Il2CppSystem.Object
    {
        public Unlockable(FullRank rank, string title, Sprite icon) { Rank = rank; Title = title; Icon = icon; }
        public FullRank Rank;
        public string Title;
        public Sprite Icon;
    }

    public sealed class LevelManager : Singleton<LevelManager>
    {
        public ERank Rank;
        public int Tier = 1;
        public Dictionary<FullRank, List<Unlockable>> Unlockables = new();

        public FullRank GetFullRank() => new(Rank, Tier);
    }
}
