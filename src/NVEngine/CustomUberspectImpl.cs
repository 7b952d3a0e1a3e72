/*
 * Picks the executor that evaluates a template's $obj.name. It tries an enum member lookup for
 * enum Type objects, then three instance strategies in turn, keeping the first whose IsAlive is
 * true.
 */
using System;
using NVelocity.Runtime;
using NVelocity.Runtime.Parser.Node;
using NVelocity.Util.Introspection;

namespace NVEngine
{
    /// <summary>
    /// Resolves $obj.name: a member of an enum type put in the context, else a property, else
    /// get_Item(string) (DataRow, DataRowView, HttpRequest, dictionaries), else a bool property.
    /// </summary>
    public class CustomUberspectImpl : IUberspect
    {
        /// <summary>
        /// Set by Init and handed to every executor that GetPropertyGet creates.
        /// </summary>
        private IRuntimeLogger runtimeLogger;
        private Introspector introspector;

        public void Init(IRuntimeLogger runtimeLogger, Introspector introspector)
        {
            this.runtimeLogger = runtimeLogger;
            this.introspector = introspector;
        }

        public AbstractExecutor GetPropertyGet(object obj, string identifier)
        {
            if (obj == null)
                return null;
            // Only a Type that is itself an enum takes the member path, so templates can read
            // values of an enum type placed in the context; any other Type is resolved as an
            // ordinary object.
            Type type = obj as Type;
            if (type != null && type.IsEnum)
                return new CustomEnumValueExecutor(runtimeLogger, introspector, type, identifier);
            type = obj.GetType();
            AbstractExecutor executor = new CustomxPropertyExecutor(runtimeLogger, introspector, type, identifier);
            if (!executor.IsAlive)
                executor = new CustomxMapGetExecutor(runtimeLogger, introspector, type, identifier);
            if (!executor.IsAlive)
                executor = new CustomBooleanPropertyExecutor(runtimeLogger, introspector, type, identifier);
            return executor.IsAlive ? executor : null;
        }
    }
}
