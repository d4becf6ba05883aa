// Stand-in for the game's core types: singletons, the item Registry, input, loading and the namespaces the mod imports.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Core.Items.Framework;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>A scene-wide component; the one that last woke is the instance.</summary>
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
    }

    /// <summary>A component of the local player; the one that last woke is the instance.</summary>
    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public sealed class LoadManager : DevUtilities.Singleton<LoadManager>
    {
        public bool IsGameLoaded;
        public bool IsLoading;
    }
}

namespace Il2CppScheduleOne
{
    public sealed class Registry : DevUtilities.Singleton<Registry>
    {
        public Dictionary<string, ItemDefinition> ItemDictionary;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Awake()
        {
            base.Awake();
            ItemDictionary = new Dictionary<string, ItemDefinition>(StringComparer.Ordinal);
        }

        public static bool ItemExists(string ID) => Instance != null && Instance.ItemDictionary.ContainsKey(ID);

        public static ItemDefinition GetItem(string ID) => Instance == null ? null : Instance._GetItem(ID, true);

        public void AddToRegistry(ItemDefinition item) => ItemDictionary[item.ID] = item;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDefinition _GetItem(string ID, bool warnIfNonExistent)
            => ItemDictionary.TryGetValue(ID, out var item) ? item : null;
    }

    /// <summary>Input state that a test or example sets; the game reads it each frame.</summary>
    public sealed class GameInput
    {
        public enum ButtonCode { PrimaryClick, SecondaryClick, Reload }

        private static readonly HashSet<ButtonCode> held = new();
        private static readonly Dictionary<ButtonCode, int> pressedFrame = new();

        public static bool IsTyping { get; set; }
        public static Vector2 MouseWheelAxis { get; set; }

        /// <summary>The wheel as the hotbar reads it.</summary>
        public static float MouseScrollDelta
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => MouseWheelAxis.y;
        }

        public static bool GetButton(ButtonCode button) => held.Contains(button);

        public static bool GetButtonDown(ButtonCode button)
            => held.Contains(button) && pressedFrame.TryGetValue(button, out var frame) && frame == Time.frameCount;

        /// <summary>Stand-in: presses or releases a button; a press is "down" on the next frame.</summary>
        public static void SetButton(ButtonCode button, bool down)
        {
            if (!down) held.Remove(button);
            else if (held.Add(button)) pressedFrame[button] = Time.frameCount + 1;
        }

        /// <summary>Stand-in: releases everything, as a new scene starts.</summary>
        public static void Clear()
        {
            held.Clear();
            IsTyping = false;
            MouseWheelAxis = default;
        }
    }
}

namespace Il2CppScheduleOne.Economy
{
    /// <summary>Only the namespace is imported by the mod.</summary>
    public static class EconomyNamespace { }
}

namespace Il2CppScheduleOne.Quests
{
    /// <summary>Only the namespace is imported by the mod.</summary>
    public static class QuestsNamespace { }
}

namespace Il2CppScheduleOne.Core.Audio
{
    public enum EAudioType { FX, Ambient, Music, Voice, UI, ThreeD }
}
