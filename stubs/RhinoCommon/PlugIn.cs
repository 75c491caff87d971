// Stand-in for Rhino: plug-ins, and how Rhino loads one from its file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using Rhino.Commands;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success
    }

    public enum LoadPlugInResult
    {
        Success
    }

    public abstract class PlugIn
    {
        /// <summary>
        /// Settings outlive the plug-in that wrote them, as Rhino's settings file does.
        /// </summary>
        internal static readonly Dictionary<Guid, PersistentSettings> StoredSettings = new Dictionary<Guid, PersistentSettings>();
        internal static readonly List<PlugIn> Loaded = new List<PlugIn>();
        private readonly List<Command> _commands = new List<Command>();

        public Guid Id => GetType().GUID;

        public PersistentSettings Settings => GetPluginSettings(Id, true);

        public static PersistentSettings GetPluginSettings(Guid plugInId, bool load)
        {
            if (!StoredSettings.TryGetValue(plugInId, out var settings))
            {
                StoredSettings[plugInId] = settings = new PersistentSettings();
            }
            return settings;
        }

        /// <summary>
        /// Loads the plug-in's assembly on its own, as each Rhino process does, so that its static
        /// state starts afresh in every session. Rhino creates the plug-in class and one of each
        /// command class, then calls OnLoad.
        /// </summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid plugInId)
        {
            var assembly = new AssemblyLoadContext(path).LoadFromAssemblyPath(Path.GetFullPath(path));
            var types = assembly.GetExportedTypes().Where(t => !t.IsAbstract).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(PlugIn))));
            plugInId = plugIn.Id;
            plugIn._commands.AddRange(types.Where(t => t.IsSubclassOf(typeof(Command))).Select(t => (Command)Activator.CreateInstance(t)));
            var errorMessage = string.Empty;
            plugIn.OnLoad(ref errorMessage);
            Loaded.Add(plugIn);
            Command.Loaded.AddRange(plugIn._commands);
            return LoadPlugInResult.Success;
        }

        /// <summary>
        /// Rhino's exit: every loaded plug-in is shut down and its commands go with it.
        /// </summary>
        internal static void ShutdownAll()
        {
            foreach (var plugIn in Loaded)
            {
                plugIn.OnShutdown();
                Command.Loaded.RemoveAll(plugIn._commands.Contains);
            }
            Loaded.Clear();
        }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown()
        {
        }
    }
}
