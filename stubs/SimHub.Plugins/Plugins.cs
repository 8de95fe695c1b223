// Stand-in for SimHub's SimHub.Plugins assembly: the plug-in interfaces, attributes and the
// property and action registry that the host keeps. Only the members the plug-in calls, plus
// what a host needs to feed raw game values, read properties and fire actions.
using System;
using System.Collections.Generic;
using System.Linq;
using GameReaderCommon;

namespace SimHub.Plugins
{
    public class PluginManager
    {
        readonly Dictionary<string, Func<object>> properties = new Dictionary<string, Func<object>>();
        readonly Dictionary<string, Action<PluginManager, string>> actions = new Dictionary<string, Action<PluginManager, string>>();

        /// <summary>
        /// A property the plug-in attached, or a raw game value the host set; null when neither.
        /// </summary>
        public object GetPropertyValue(string name)
        {
            Func<object> f;
            lock (properties) if (!properties.TryGetValue(name, out f)) return null;
            return f();
        }

        /// <summary>The host sets the game's raw values, e.g. "DataCorePlugin.GameRawData.Telemetry.LapDist".</summary>
        public void SetPropertyValue(string name, object value) { AddProperty(name, () => value); }

        public void AddProperty(string name, Func<object> value) { lock (properties) properties[name] = value; }

        public List<string> GetPropertyNames(string prefix)
        {
            lock (properties) return properties.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        public void AddAction(string name, Action<PluginManager, string> action) { lock (actions) actions[name] = action; }

        /// <summary>Fires a registered action, as a bound wheel button does; false when there is none.</summary>
        public bool TriggerAction(string name)
        {
            Action<PluginManager, string> a;
            lock (actions) if (!actions.TryGetValue(name, out a)) return false;
            a(this, name);
            return true;
        }
    }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    // The host's settings interfaces also hold GetWPFSettingsControl (a WPF Control) and
    // PictureIcon (a WPF ImageSource). Mono has no WPF and refuses to load a plug-in class whose
    // interface members are typed with WPF classes, so they are left out here; the plug-in's
    // own WPF members stay and build against the reference assemblies.
    public interface IWPFSettings : IPlugin
    {
    }

    public interface IWPFSettingsV2 : IWPFSettings
    {
        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public string Name { get; private set; }
        public PluginNameAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute
    {
        public string Description { get; private set; }
        public PluginDescriptionAttribute(string description) { Description = description; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute
    {
        public string Author { get; private set; }
        public PluginAuthorAttribute(string author) { Author = author; }
    }

    /// <summary>
    /// Properties and actions are registered with the plug-in's PluginManager under
    /// "&lt;plug-in class name&gt;.&lt;name&gt;", e.g. "BrakeMarkersPlugin.Status".
    /// </summary>
    public static class PluginExtensions
    {
        public static void AttachDelegate<T>(this IPlugin plugin, string name, Func<T> valueProvider)
        {
            plugin.PluginManager.AddProperty(plugin.GetType().Name + "." + name, () => valueProvider());
        }

        public static void AddAction(this IPlugin plugin, string name, Action<PluginManager, string> action)
        {
            plugin.PluginManager.AddAction(plugin.GetType().Name + "." + name, action);
        }
    }
}
