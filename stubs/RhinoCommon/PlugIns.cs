// Stand-in for Rhino's RhinoCommon (the CAD host is not served by any registry here):
// plug-ins and commands, and the host's side of loading them, as Rhino does it: construct the
// plug-in class, call OnLoad, then create the assembly's commands and register them by English name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public enum LoadPlugInResult { Success = 0, SuccessAlreadyLoaded = 1, ErrorUnknown = 2 }

    public abstract class PlugIn
    {
        private static readonly Dictionary<Guid, PlugIn> _loaded = new Dictionary<Guid, PlugIn>();

        public Guid Id { get; private set; }
        public Assembly Assembly { get; private set; }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>The assembly's types that load here (types on a framework the host lacks are left out).</summary>
        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }

        private static bool IsConcrete<T>(Type type)
        {
            try
            {
                return typeof(T).IsAssignableFrom(type) && !type.IsAbstract;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        public static PlugIn Find(Guid plugInId) => _loaded.TryGetValue(plugInId, out var p) ? p : null;

        /// <summary>Loads the plug-in assembly at path: its plug-in class, OnLoad, and its commands.</summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid plugInId)
        {
            plugInId = Guid.Empty;
            var assembly = Assembly.LoadFrom(path);
            var existing = _loaded.Values.FirstOrDefault(p => p.Assembly == assembly);
            if (existing != null)
            {
                plugInId = existing.Id;
                return LoadPlugInResult.SuccessAlreadyLoaded;
            }
            var types = LoadableTypes(assembly);
            var type = types.FirstOrDefault(t => IsConcrete<PlugIn>(t));
            if (type == null) return LoadPlugInResult.ErrorUnknown;
            var plugIn = (PlugIn)Activator.CreateInstance(type);
            plugIn.Assembly = assembly;
            plugIn.Id = type.GUID;
            string message = null;
            if (plugIn.OnLoad(ref message) != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine("Unable to load " + type.Name + ": " + message);
                return LoadPlugInResult.ErrorUnknown;
            }
            foreach (var commandType in types.Where(t => IsConcrete<Commands.Command>(t)))
                Commands.Command.Register((Commands.Command)Activator.CreateInstance(commandType), plugIn);
            _loaded[plugIn.Id] = plugIn;
            plugInId = plugIn.Id;
            return LoadPlugInResult.Success;
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        private static readonly Dictionary<string, Command> _registry = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public abstract string EnglishName { get; }
        public PlugIns.PlugIn PlugIn { get; private set; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal static void Register(Command command, PlugIns.PlugIn plugIn)
        {
            command.PlugIn = plugIn;
            _registry[command.EnglishName] = command;
        }

        public static bool IsCommand(string name) => _registry.ContainsKey(name);

        /// <summary>
        /// Both arguments are ignored here and every registered name comes back sorted; in Rhino,
        /// english picks English or localized names and loaded picks loaded commands or all of
        /// them.
        /// </summary>
        public static string[] GetCommandNames(bool english, bool loaded) => _registry.Keys.OrderBy(k => k).ToArray();
    }
}
