// Stand-in for the NVelocity template engine: base class of user directives.
using System.IO;
using NVelocity.Context;
using NVelocity.Runtime.Parser.Node;

namespace NVelocity.Runtime.Directive
{
    public enum DirectiveType { BLOCK, LINE }

    /// <summary>
    /// No Init here, unlike NVelocity; runtimeServices is set before each Render.
    /// </summary>
    public abstract class Directive
    {
        protected internal IRuntimeServices runtimeServices;

        public abstract string Name { get; set; }
        public abstract DirectiveType Type { get; }
        public abstract bool Render(IInternalContextAdapter context, TextWriter writer, INode node);
        public int Line { get; set; }
        public int Column { get; set; }
    }
}
