// Stand-in for MelonLoader: the mod base class, its attributes, the logger and the loader's entry that runs a mod.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The downloadLink argument is dropped here, unlike MelonLoader, whose MelonInfoAttribute
        /// keeps it as DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonMod
    {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        // The static logger names the mod whose code called it, as the loader does.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string text) => Write(MelonLoaderHost.NameOf(Assembly.GetCallingAssembly()), text);

        /// <summary>
        /// Messages go only to the console in this stub, while MelonLoader also writes them to its
        /// log file.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string text) => Write(MelonLoaderHost.NameOf(Assembly.GetCallingAssembly()), "[WARNING] " + text);

        private static void Write(string name, string text) => Console.WriteLine($"[{name}] {text}");

        public sealed class Instance
        {
            private readonly string name;
            public Instance(string name) => this.name = name;
            public void Msg(string text) => Write(name, text);
            public void Warning(string text) => Write(name, "[WARNING] " + text);
        }
    }

    /// <summary>
    /// The loader's part: finds the mod through its assembly's MelonInfo, creates it and calls its
    /// lifecycle as the game runs.
    /// </summary>
    public static class MelonLoaderHost
    {
        private static readonly List<MelonMod> mods = new();

        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mods.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        public static void SceneWasLoaded(int buildIndex, string sceneName)
        {
            foreach (var mod in mods.ToArray()) mod.OnSceneWasLoaded(buildIndex, sceneName);
        }

        public static void Update()
        {
            foreach (var mod in mods.ToArray()) mod.OnUpdate();
        }

        public static void Unload(MelonMod mod)
        {
            if (!mods.Contains(mod)) return;
            mod.OnDeinitializeMelon();
            mods.Remove(mod);
        }

        internal static string NameOf(Assembly assembly)
            => mods.FirstOrDefault(mod => mod.GetType().Assembly == assembly)?.Info.Name ?? "MelonLoader";
    }
}
