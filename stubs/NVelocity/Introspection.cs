// Stand-in for the NVelocity template engine: reflection helpers, the executor base and the uberspect contract.
using System;
using System.Reflection;
using NVelocity.Runtime;

namespace NVelocity.Runtime.Parser.Node
{
    public abstract class AbstractExecutor
    {
        protected IRuntimeLogger runtimeLogger;
        protected MethodInfo method;
        protected PropertyInfo property;

        public abstract object Execute(object o);

        public virtual bool IsAlive { get { return method != null || property != null; } }
    }
}

namespace NVelocity.Util.Introspection
{
    using NVelocity.Runtime.Parser.Node;

    /// <summary>
    /// Holds only Init and GetPropertyGet. NVelocity's IUberspect also declares lookups for
    /// methods, iterators and property setters.
    /// </summary>
    public interface IUberspect
    {
        void Init(IRuntimeLogger runtimeLogger, Introspector introspector);
        AbstractExecutor GetPropertyGet(object obj, string identifier);
    }

    public class Introspector
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        private readonly IRuntimeLogger logger;

        public Introspector(IRuntimeLogger logger) { this.logger = logger; }

        public MethodInfo GetMethod(Type c, string name, object[] args)
        {
            if (c == null || name == null) return null;
            if (args == null) args = new object[0];
            MethodInfo best = null;
            int bestScore = -1;
            foreach (MethodInfo m in c.GetMethods(Flags))
            {
                if (m.Name != name || m.IsGenericMethodDefinition) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != args.Length) continue;
                int score = 0;
                for (int i = 0; i < ps.Length && score >= 0; i++)
                {
                    int s = Match(ps[i].ParameterType, args[i]);
                    score = s < 0 ? -1 : score + s;
                }
                if (score > bestScore) { best = m; bestScore = score; }
            }
            return best;
        }

        // -1 no match; higher is a closer match (exact type 4, assignable 3, numeric conversion 2, object/null 1).
        private static int Match(Type p, object a)
        {
            if (p.IsByRef || p.IsPointer) return -1;
            Type u = Nullable.GetUnderlyingType(p);
            if (a == null) return !p.IsValueType || u != null ? 1 : -1;
            Type t = a.GetType();
            if (t == p) return 4;
            if (p.IsAssignableFrom(t)) return p == typeof(object) ? 1 : 3;
            if (u == t) return 3;
            return NVelocity.Util.ValueHelper.IsNumericType(t) && NVelocity.Util.ValueHelper.IsNumericType(u ?? p) ? 2 : -1;
        }

        public PropertyInfo GetProperty(Type c, string name)
        {
            if (c == null || name == null) return null;
            PropertyInfo ignoringCase = null;
            foreach (PropertyInfo p in c.GetProperties(Flags))
            {
                if (p.GetIndexParameters().Length > 0) continue;
                if (p.Name == name) return p;
                if (ignoringCase == null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) ignoringCase = p;
            }
            return ignoringCase;
        }
    }
}
