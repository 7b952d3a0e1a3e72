/*
 * Lets a template call into .NET code: the argument names a type and a static member, the type is
 * looked up through Types, and the directive writes the method's return value or the property's or
 * field's value. A method is chosen by name, case-insensitively, and by parameter count, and its
 * text arguments are converted to the parameter types; the first overload whose converted values
 * fit is invoked.
 */
using System;
using System.IO;
using System.Reflection;
using NVelocity.Context;
using NVelocity.Runtime.Directive;
using NVelocity.Runtime.Parser.Node;
using NVEngine.Tools;

namespace NVEngine.Directive
{
    /// <summary>
    /// #executives("Ns.Type.Member(p1, p2),Assembly"): writes the value of a static method,
    /// property or field. Method parameters are converted to the parameter types with
    /// NewTools.StringToObject; the first method whose parameter types take the converted values
    /// is called.
    /// </summary>
    public class ExecutivesDirective : NVelocity.Runtime.Directive.Directive
    {
        /// <summary>
        /// IgnoreCase lets templates write member names in any case; only public static members are
        /// reachable.
        /// </summary>
        private const BindingFlags StaticMember = BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase;

        public override string Name
        {
            get { return "executives"; }
            set { }
        }

        public override DirectiveType Type
        {
            get { return DirectiveType.LINE; }
        }

        public override bool Render(IInternalContextAdapter context, TextWriter writer, INode node)
        {
            if (node.ChildrenCount == 0)
                throw new NotSupportedException("executives directive error: 请设置好参数");
            object path = node.GetChild(0).Value(context);
            if (path == null)
                return false;
            Types types = new Types(path.ToString());
            Type type = types.GetTypes(false);
            if (type == null)
            {
                runtimeServices.Error("#executives() error : type not found " + path);
                return false;
            }
            object result = null;
            switch (GetControlType(type, types))
            {
                case ControlType.Method:
                    foreach (MethodInfo mi in type.GetMethods(StaticMember))
                    {
                        ParameterInfo[] ps = mi.GetParameters();
                        // Overloads are tried in the order GetMethods returns them, which is not
                        // defined.
                        if (mi.Name.Equals(types.FnName, StringComparison.OrdinalIgnoreCase) && ps.Length == types.Parameters.Count)
                        {
                            object[] args = new object[ps.Length];
                            bool accepted = true;
                            for (int i = 0; i < ps.Length; i++)
                            {
                                args[i] = NewTools.StringToObject(ps[i].ParameterType, types.Parameters[i]);
                                // A null conversion is accepted, so a value that cannot be
                                // converted may reach the method as null.
                                accepted &= args[i] == null || ps[i].ParameterType.IsInstanceOfType(args[i]);
                            }
                            // When a conversion does not fit, the next overload with the same name
                            // and count is tried.
                            if (!accepted)
                                continue;
                            result = mi.Invoke(null, args);
                            break;
                        }
                    }
                    // When no overload fits, result stays null, nothing is written and the
                    // directive still reports success.
                    break;
                case ControlType.Property:
                    // GetControlType chose Property only after finding this property, so
                    // GetProperty does not return null here.
                    result = type.GetProperty(types.FnName, StaticMember).GetValue(null, null);
                    break;
                case ControlType.Field:
                    result = type.GetField(types.FnName, StaticMember).GetValue(null);
                    break;
                default:
                    runtimeServices.Error("#executives() error : member not found " + path);
                    return false;
            }
            if (result != null)
                writer.Write(result);
            return true;
        }

        /// <summary>
        /// A call form in the argument always means a method; otherwise a property is preferred
        /// over a field of the same name.
        /// </summary>
        private static ControlType GetControlType(Type type, Types types)
        {
            if (types.IsMethod)
                return ControlType.Method;
            if (type.GetProperty(types.FnName, StaticMember) != null)
                return ControlType.Property;
            if (type.GetField(types.FnName, StaticMember) != null)
                return ControlType.Field;
            return ControlType.Others;
        }
    }
}
