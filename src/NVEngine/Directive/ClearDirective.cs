/*
 * A line directive that removes names from the template context, so values set for one part of a
 * template do not stay in place for what is rendered after it.
 */
using System;
using System.IO;
using NVelocity.Context;
using NVelocity.Runtime.Directive;
using NVelocity.Runtime.Parser.Node;

namespace NVEngine.Directive
{
    /// <summary>
    /// #clear("a,b"): removes the listed names from the context. NVControlsDirective writes it
    /// after each control's content.
    /// </summary>
    public class ClearDirective : NVelocity.Runtime.Directive.Directive
    {
        public override string Name
        {
            get { return "clear"; }
            set { }
        }

        public override DirectiveType Type
        {
            get { return DirectiveType.LINE; }
        }

        public override bool Render(IInternalContextAdapter context, TextWriter writer, INode node)
        {
            for (int i = 0; i < node.ChildrenCount; i++)
            {
                // Each argument is evaluated, so a variable holding the list works as well as a
                // literal; a null argument is skipped.
                object names = node.GetChild(i).Value(context);
                if (names == null)
                    continue;
                foreach (string name in names.ToString().Split(','))
                {
                    // Blank items are skipped: "a, ,b" removes only "a" and "b".
                    if (name.Trim().Length > 0)
                        context.Remove(name.Trim());
                }
            }
            return true;
        }
    }
}
