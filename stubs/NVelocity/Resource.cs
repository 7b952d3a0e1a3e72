// Stand-in for the NVelocity template engine: resources, loaders, cache and the Template class.
using System;
using System.Collections;
using System.IO;
using Commons.Collections;
using NVelocity.Context;
using NVelocity.Exception;
using NVelocity.Runtime;
using NVelocity.Runtime.Parser.Node;
using NVelocity.Runtime.Resource.Loader;

namespace NVelocity.Runtime.Resource
{
    public enum ResourceType { Template, Content }

    public abstract class Resource
    {
        private long nextCheck;

        public string Name { get; set; }
        public string Encoding { get; set; }
        public IRuntimeServices RuntimeServices { get; set; }
        public ResourceLoader ResourceLoader { get; set; }
        public object Data { get; set; }
        public long LastModified { get; set; }
        public long ModificationCheckInterval { get; set; }

        public abstract bool Process();

        public void Touch()
        {
            nextCheck = DateTime.Now.Ticks + ModificationCheckInterval * TimeSpan.TicksPerSecond;
        }

        public bool RequiresChecking()
        {
            return ModificationCheckInterval > 0 && DateTime.Now.Ticks >= nextCheck;
        }

        public bool IsSourceModified()
        {
            return ResourceLoader.IsSourceModified(this);
        }

        internal string ReadText()
        {
            Stream st = ResourceLoader.GetResourceStream(Name);
            if (st == null) throw new ResourceNotFoundException("Unable to find resource '" + Name + "'");
            using (StreamReader r = new StreamReader(st, System.Text.Encoding.GetEncoding(Encoding ?? RuntimeConstants.ENCODING_DEFAULT)))
                return r.ReadToEnd();
        }
    }

    public class ContentResource : Resource
    {
        public override bool Process()
        {
            Data = ReadText();
            return true;
        }
    }

    public static class ResourceFactory
    {
        public static Resource GetResource(string name, ResourceType type)
        {
            return type == ResourceType.Template ? (Resource)new Template() : new ContentResource();
        }
    }

    public class ResourceCacheImpl
    {
        private readonly Hashtable map = new Hashtable();

        public void initialize(IRuntimeServices rs) { }

        public Resource get(object key)
        {
            lock (map) return map[key] as Resource;
        }

        public Resource put(object key, Resource value)
        {
            lock (map) { Resource old = map[key] as Resource; map[key] = value; return old; }
        }

        public Resource remove(object key)
        {
            lock (map) { Resource old = map[key] as Resource; map.Remove(key); return old; }
        }

        public IEnumerator enumerateKeys()
        {
            lock (map) return new ArrayList(map.Keys).GetEnumerator();
        }
    }

    public interface IResourceManager
    {
        void Initialize(IRuntimeServices rs);
        Resource GetResource(string resourceName, ResourceType resourceType, string encoding);
        string GetLoaderNameForResource(string resourceName);
    }
}

namespace NVelocity.Runtime.Resource.Loader
{
    public abstract class ResourceLoader
    {
        protected IRuntimeServices runtimeServices;

        public bool CachingOn { get; set; }
        public long ModificationCheckInterval { get; set; }

        public void CommonInit(IRuntimeServices rs, ExtendedProperties configuration)
        {
            runtimeServices = rs;
            if (configuration == null) return;
            CachingOn = configuration.GetBoolean("cache", false);
            ModificationCheckInterval = configuration.GetLong("modificationCheckInterval", 0);
        }

        public abstract void Init(ExtendedProperties configuration);
        public abstract Stream GetResourceStream(string source);
        public abstract long GetLastModified(NVelocity.Runtime.Resource.Resource resource);
        public abstract bool IsSourceModified(NVelocity.Runtime.Resource.Resource resource);
    }
}

namespace NVelocity
{
    public class Template : NVelocity.Runtime.Resource.Resource
    {
        public override bool Process()
        {
            RuntimeInstance rt = RuntimeServices as RuntimeInstance;
            if (rt == null) throw new InvalidOperationException("Template '" + Name + "' has no engine runtime services");
            Data = rt.Parse(ReadText(), Name);
            return true;
        }

        public void Merge(IContext context, TextWriter writer)
        {
            SimpleNode root = Data as SimpleNode;
            if (root == null) throw new InvalidOperationException("Template '" + Name + "' has not been processed");
            IInternalContextAdapter ica = context as IInternalContextAdapter ?? new InternalContextAdapterImpl(context);
            NVelocity.Runtime.Resource.Resource previous = ica.CurrentResource;
            ica.CurrentResource = this;
            ica.PushCurrentTemplateName(Name);
            try { root.Render(ica, writer); }
            finally { ica.PopCurrentTemplateName(); ica.CurrentResource = previous; }
        }
    }
}
