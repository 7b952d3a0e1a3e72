// Stand-in for the NVelocity template engine: contexts and the internal context adapter.
using System.Collections;
using System.Collections.Generic;

namespace NVelocity.Context
{
    public interface IContext
    {
        object Put(string key, object value);
        object Get(string key);
        bool ContainsKey(string key);
        object Remove(string key);
        int Count { get; }
    }

    public interface IInternalHousekeepingContext
    {
        object[] TemplateNameStack { get; }
        string CurrentTemplateName { get; }
        NVelocity.Runtime.Resource.Resource CurrentResource { get; set; }
        void PushCurrentTemplateName(string s);
        void PopCurrentTemplateName();
    }

    public interface IInternalContextAdapter : IContext, IInternalHousekeepingContext
    {
        object this[string key] { get; set; }
    }

    // Wraps a user context for one render; keeps the template-name stack.
    internal sealed class InternalContextAdapterImpl : IInternalContextAdapter
    {
        private readonly IContext inner;
        private readonly List<string> names = new List<string>();

        internal InternalContextAdapterImpl(IContext inner) { this.inner = inner; }

        public object this[string key] { get { return inner.Get(key); } set { inner.Put(key, value); } }
        public object Put(string key, object value) { return inner.Put(key, value); }
        public object Get(string key) { return inner.Get(key); }
        public bool ContainsKey(string key) { return inner.ContainsKey(key); }
        public object Remove(string key) { return inner.Remove(key); }
        public int Count { get { return inner.Count; } }

        public object[] TemplateNameStack { get { return names.ToArray(); } }
        /// <summary>
        /// An empty stack gives "" in this stub, where NVelocity gives "&lt;undef&gt;".
        /// </summary>
        public string CurrentTemplateName { get { return names.Count == 0 ? "" : names[names.Count - 1]; } }
        public NVelocity.Runtime.Resource.Resource CurrentResource { get; set; }
        public void PushCurrentTemplateName(string s) { names.Add(s); }
        /// <summary>
        /// Popping an empty stack does nothing in this stub, where NVelocity's Stack.Pop throws.
        /// </summary>
        public void PopCurrentTemplateName() { if (names.Count > 0) names.RemoveAt(names.Count - 1); }
    }
}

namespace NVelocity
{
    using NVelocity.Context;

    public class VelocityContext : IContext
    {
        private readonly Hashtable map = new Hashtable();

        public object Put(string key, object value)
        {
            if (key == null) return null;
            object old = map[key];
            if (value == null) map.Remove(key); else map[key] = value;
            return old;
        }

        public object Get(string key) { return key == null ? null : map[key]; }
        public bool ContainsKey(string key) { return key != null && map.ContainsKey(key); }

        public object Remove(string key)
        {
            if (key == null) return null;
            object old = map[key];
            map.Remove(key);
            return old;
        }

        public int Count { get { return map.Count; } }
    }
}
