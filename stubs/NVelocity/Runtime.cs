// Stand-in for the NVelocity template engine: runtime services (configuration, directives, loading, parsing).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Commons.Collections;
using NVelocity.Runtime.Parser.Node;
using NVelocity.Runtime.Resource;
using NVelocity.Util.Introspection;
using DirectiveBase = NVelocity.Runtime.Directive.Directive;
using DirectiveType = NVelocity.Runtime.Directive.DirectiveType;

namespace NVelocity.Runtime
{
    public interface IRuntimeLogger
    {
        void Error(string message);
        void Warn(string message);
        void Info(string message);
    }

    public interface IRuntimeServices : IRuntimeLogger
    {
        ExtendedProperties Configuration { get; }
        Template GetTemplate(string name, string encoding);
        int GetInt(string key, int def);
        object GetProperty(string key);
    }

    public static class RuntimeConstants
    {
        public const string RESOURCE_LOADER = "resource.loader";
        public const string RESOURCE_MANAGER_CLASS = "resource.manager.class";
        public const string UBERSPECT_CLASSNAME = "runtime.introspector.uberspect";
        public const string CUSTOM_DIRECTIVES = "userdirective";
        public const string COUNTER_NAME = "directive.foreach.counter.name";
        public const string INPUT_ENCODING = "input.encoding";
        /// <summary>
        /// The template engine's own default encoding is ISO-8859-1; this stub falls back to utf-8
        /// instead, both in GetTemplate(name) and in Resource.ReadText when no encoding is set.
        /// </summary>
        public const string ENCODING_DEFAULT = "utf-8";
    }

    internal sealed class DirectiveInfo
    {
        internal Type Type;
        internal DirectiveType Kind;
    }

    // The one IRuntimeServices implementation; one per engine. Read-only after Init.
    internal sealed class RuntimeInstance : IRuntimeServices
    {
        private ExtendedProperties config = new ExtendedProperties();
        private IResourceManager manager;
        internal IUberspect Uberspect;
        internal Introspector Introspector;
        internal string CounterName = "velocityCount";
        internal readonly Dictionary<string, DirectiveInfo> Directives = new Dictionary<string, DirectiveInfo>();

        internal void Init(ExtendedProperties p)
        {
            config = p ?? new ExtendedProperties();
            CounterName = config.GetString(RuntimeConstants.COUNTER_NAME, "velocityCount");
            Introspector = new Introspector(this);
            string ub = config.GetString(RuntimeConstants.UBERSPECT_CLASSNAME, null);
            // This stub loads no built-in default properties, so runtime.introspector.uberspect
            // must be present in the configuration, and leaving out resource.manager.class leaves
            // GetTemplate throwing; the engine itself fills both from its bundled defaults.
            Uberspect = (IUberspect)Activator.CreateInstance(Type.GetType(ub.Trim(), true));
            Uberspect.Init(this, Introspector);
            foreach (object o in config.GetVector(RuntimeConstants.CUSTOM_DIRECTIVES))
                LoadDirective(o.ToString().Trim());
            string rm = config.GetString(RuntimeConstants.RESOURCE_MANAGER_CLASS, null);
            if (!string.IsNullOrEmpty(rm))
            {
                manager = (IResourceManager)Activator.CreateInstance(Type.GetType(rm.Trim(), true));
                manager.Initialize(this);
            }
        }

        private void LoadDirective(string entry)
        {
            if (entry.Length == 0) return;
            int semi = entry.IndexOf(';');
            string typeName = semi < 0 ? entry : entry.Substring(0, semi).Trim() + ", " + entry.Substring(semi + 1).Trim();
            try
            {
                Type t = Type.GetType(typeName, false);
                if (t == null) { Error("Cannot load user directive '" + entry + "'"); return; }
                DirectiveBase proto = (DirectiveBase)Activator.CreateInstance(t);
                Directives[proto.Name] = new DirectiveInfo { Type = t, Kind = proto.Type };
                Info("Loaded user directive #" + proto.Name + " (" + t.FullName + ")");
            }
            catch (System.Exception e)
            {
                Error("Cannot load user directive '" + entry + "': " + e.Message);
            }
        }

        internal SimpleNode Parse(string text, string name)
        {
            return new TemplateParser(this, text ?? "", name).ParseTemplate();
        }

        public ExtendedProperties Configuration { get { return config; } }

        public Template GetTemplate(string name)
        {
            return GetTemplate(name, config.GetString(RuntimeConstants.INPUT_ENCODING, RuntimeConstants.ENCODING_DEFAULT));
        }

        public Template GetTemplate(string name, string encoding)
        {
            if (manager == null) throw new InvalidOperationException("No resource manager configured (resource.manager.class)");
            return (Template)manager.GetResource(name, ResourceType.Template, encoding);
        }

        public int GetInt(string key, int def) { return config.GetInt(key, def); }
        public object GetProperty(string key) { return config[key]; }

        public void Error(string message) { Trace.WriteLine(message, "NVelocity error"); }
        public void Warn(string message) { Trace.WriteLine(message, "NVelocity warn"); }
        public void Info(string message) { Trace.WriteLine(message, "NVelocity info"); }
    }
}
