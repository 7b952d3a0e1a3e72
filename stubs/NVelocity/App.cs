// Stand-in for the NVelocity template engine: the engine facade (VelocityEngine) and its static form (Velocity).
using System.IO;
using Commons.Collections;
using NVelocity.Context;
using NVelocity.Runtime;
using NVelocity.Runtime.Parser.Node;

namespace NVelocity.App
{
    public class VelocityEngine
    {
        private readonly RuntimeInstance rt = new RuntimeInstance();

        public void Init(ExtendedProperties p) { rt.Init(p); }

        public Template GetTemplate(string name) { return rt.GetTemplate(name); }

        public Template GetTemplate(string name, string encoding) { return rt.GetTemplate(name, encoding); }

        public bool Evaluate(IContext context, TextWriter writer, string logTag, string text)
        {
            SimpleNode root = rt.Parse(text, logTag);
            IInternalContextAdapter ica = context as IInternalContextAdapter;
            // A context that already is an internal adapter is rendered as is, without the log tag
            // pushed as template name; NVelocity wraps every context.
            if (ica != null) { root.Render(ica, writer); return true; }
            ica = new InternalContextAdapterImpl(context);
            ica.PushCurrentTemplateName(logTag);
            try { root.Render(ica, writer); }
            finally { ica.PopCurrentTemplateName(); }
            return true;
        }
    }

    public static class Velocity
    {
        private static readonly VelocityEngine engine = new VelocityEngine();

        public static Template GetTemplate(string name, string encoding) { return engine.GetTemplate(name, encoding); }

        public static bool Evaluate(IContext context, TextWriter writer, string logTag, string text)
        {
            return engine.Evaluate(context, writer, logTag, text);
        }
    }
}
