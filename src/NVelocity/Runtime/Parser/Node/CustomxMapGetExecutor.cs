/*
 * Looks up an indexer entry by a fixed key for the template engine. The constructor asks the
 * introspector for a get_Item method on the target type that accepts the key. Execute then indexes
 * DataRow, DataRowView and HttpRequest objects directly by key, and calls the found method through
 * reflection for anything else.
 */
using System;
using NVelocity.Runtime;
using NVelocity.Util.Introspection;
using System.Reflection;
using NVEngine.Tools;
using IXTEZO;
using System.Data;
using IXTEZO.Utls;

namespace NVelocity.Runtime.Parser.Node
{
    public class CustomxMapGetExecutor : AbstractExecutor
    {
        private readonly object[] arguments = new object[1];
        private string key = string.Empty;
        private string typeName = "";
        private string methodName = "";
        public CustomxMapGetExecutor(IRuntimeLogger r, Introspector i, System.Type c, string key)
        {
            this.runtimeLogger = r;
            this.arguments[0] = key;
            this.key = key;
            typeName = c.FullName;
            methodName = "get_Item";
            this.method = i.GetMethod(c, this.methodName, this.arguments);
        }

        public override object Execute(object o)
        {
            // Without a matching get_Item, every object yields null, including the three types
            // below.
            if (method == null)
                return null;
            switch (methodName)
            {
                case "get_Item":
                    // The type name must match exactly, so subclasses of these types go through
                    // reflection.
                    switch (typeName)
                    {
                        case "System.Data.DataRow":
                            return ((DataRow)o)[key];
                        case "System.Data.DataRowView":
                            return ((DataRowView)o)[key];
                        case "System.Web.HttpRequest":
                            return ((System.Web.HttpRequest)o)[key];
                    }
                    

                    return method.Invoke(o, this.arguments);
            }
            return method.Invoke(o, this.arguments);
        }
    }
}
