// Stand-in for the NVelocity template engine: the syntax tree. Nodes are immutable after parsing (shared across renders).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using NVelocity.Context;
using NVelocity.Util;
using DirectiveBase = NVelocity.Runtime.Directive.Directive;

namespace NVelocity.Runtime.Parser.Node
{
    public interface INode
    {
        int ChildrenCount { get; }
        INode GetChild(int i);
        object Value(IInternalContextAdapter context);
        string Literal { get; }
        bool Render(IInternalContextAdapter context, TextWriter writer);
        int Line { get; }
        int Column { get; }
    }

    // A plain SimpleNode is a sequence (template root, block body): it renders its children in order.
    public class SimpleNode : INode
    {
        internal INode[] children = new INode[0];
        internal string literal = "";
        internal int line, column;

        public virtual int ChildrenCount { get { return children.Length; } }
        public virtual INode GetChild(int i) { return i >= 0 && i < children.Length ? children[i] : null; }
        public virtual string Literal { get { return literal; } }
        public virtual int Line { get { return line; } }
        public virtual int Column { get { return column; } }

        public virtual object Value(IInternalContextAdapter context)
        {
            using (StringWriter w = new StringWriter(CultureInfo.InvariantCulture))
            {
                Render(context, w);
                return w.ToString();
            }
        }

        public virtual bool Render(IInternalContextAdapter context, TextWriter writer)
        {
            foreach (INode n in children) n.Render(context, writer);
            return true;
        }
    }

    internal sealed class TextNode : SimpleNode
    {
        internal TextNode(string text) { literal = text; }
        public override object Value(IInternalContextAdapter context) { return literal; }
        public override bool Render(IInternalContextAdapter context, TextWriter writer) { writer.Write(literal); return true; }
    }

    // Base of expression nodes: rendering writes the value.
    internal abstract class ExprNode : SimpleNode
    {
        public override bool Render(IInternalContextAdapter context, TextWriter writer)
        {
            object v = Value(context);
            if (v != null) writer.Write(v.ToString());
            return true;
        }
    }

    internal sealed class ConstNode : ExprNode
    {
        private readonly object value;
        internal ConstNode(object value) { this.value = value; }
        public override object Value(IInternalContextAdapter context) { return value; }
    }

    // "double-quoted" string: its content rendered as template text.
    internal sealed class InterpolatedNode : ExprNode
    {
        private readonly SimpleNode content;
        internal InterpolatedNode(SimpleNode content) { this.content = content; }
        public override object Value(IInternalContextAdapter context) { return content.Value(context); }
    }

    internal sealed class MapNode : ExprNode
    {
        private readonly SimpleNode[] keys, values;
        internal MapNode(SimpleNode[] keys, SimpleNode[] values) { this.keys = keys; this.values = values; }

        public override object Value(IInternalContextAdapter context)
        {
            HybridDictionary d = new HybridDictionary();
            for (int i = 0; i < keys.Length; i++)
            {
                object k = keys[i].Value(context);
                if (k != null) d[k] = values[i].Value(context);
            }
            return d;
        }
    }

    internal sealed class ListNode : ExprNode
    {
        internal ListNode(SimpleNode[] items) { children = items; }

        public override object Value(IInternalContextAdapter context)
        {
            ArrayList list = new ArrayList(children.Length);
            foreach (INode n in children) list.Add(n.Value(context));
            return list;
        }
    }

    // !operand
    internal sealed class UnaryNode : ExprNode
    {
        private readonly SimpleNode operand;
        internal UnaryNode(SimpleNode operand) { this.operand = operand; }

        public override object Value(IInternalContextAdapter context)
        {
            return !ValueHelper.IsTrue(operand.Value(context));
        }
    }

    internal sealed class BinaryNode : ExprNode
    {
        private readonly string op;
        private readonly SimpleNode left, right;
        internal BinaryNode(string op, SimpleNode left, SimpleNode right) { this.op = op; this.left = left; this.right = right; }

        public override object Value(IInternalContextAdapter context)
        {
            if (op == "&&") return ValueHelper.IsTrue(left.Value(context)) && ValueHelper.IsTrue(right.Value(context));
            if (op == "||") return ValueHelper.IsTrue(left.Value(context)) || ValueHelper.IsTrue(right.Value(context));
            object a = left.Value(context), b = right.Value(context);
            switch (op)
            {
                case "==": return ValueHelper.AreEqual(a, b);
                case "!=": return !ValueHelper.AreEqual(a, b);
                default: // < > <= >=
                    int? c = ValueHelper.Compare(a, b);
                    if (c == null) return false;
                    return op == "<" ? c < 0 : op == ">" ? c > 0 : op == "<=" ? c <= 0 : c >= 0;
            }
        }
    }

    internal sealed class RefSegment
    {
        internal string Name;
        internal SimpleNode[] Args; // null for a property
    }

    // $a, $!a, ${a}, $a.b.m(x).c
    internal sealed class ReferenceNode : ExprNode
    {
        private readonly RuntimeInstance rt;
        internal readonly string RootName;
        internal readonly RefSegment[] Segments;
        private readonly bool quiet;

        internal ReferenceNode(RuntimeInstance rt, string root, RefSegment[] segments, bool quiet)
        {
            this.rt = rt; RootName = root; Segments = segments; this.quiet = quiet;
        }

        public override object Value(IInternalContextAdapter context)
        {
            object v = context.Get(RootName);
            foreach (RefSegment s in Segments)
            {
                if (v == null) return null;
                try
                {
                    if (s.Args == null)
                    {
                        AbstractExecutor ex = rt.Uberspect.GetPropertyGet(v, s.Name);
                        v = ex == null ? null : ex.Execute(v);
                    }
                    else v = Call(v, s, context);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            return v;
        }

        private object Call(object target, RefSegment s, IInternalContextAdapter context)
        {
            object[] args = new object[s.Args.Length];
            for (int i = 0; i < args.Length; i++) args[i] = s.Args[i].Value(context);
            MethodInfo m = rt.Introspector.GetMethod(target.GetType(), s.Name, args);
            if (m == null) return null;
            ParameterInfo[] ps = m.GetParameters();
            for (int i = 0; i < args.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                if (args[i] != null && !pt.IsInstanceOfType(args[i]))
                    args[i] = Convert.ChangeType(args[i], Nullable.GetUnderlyingType(pt) ?? pt, CultureInfo.InvariantCulture);
            }
            return m.Invoke(m.IsStatic ? null : target, args);
        }

        public override bool Render(IInternalContextAdapter context, TextWriter writer)
        {
            object v = Value(context);
            if (v != null) writer.Write(v.ToString());
            else if (!quiet) writer.Write(literal);
            return true;
        }
    }

    internal sealed class SetNode : SimpleNode
    {
        private readonly string name;
        private readonly SimpleNode expr;
        internal SetNode(string name, SimpleNode expr) { this.name = name; this.expr = expr; }

        public override bool Render(IInternalContextAdapter context, TextWriter writer)
        {
            object v = expr.Value(context);
            if (v != null) context.Put(name, v);
            return true;
        }
    }

    internal sealed class IfNode : SimpleNode
    {
        private readonly SimpleNode[] conditions, bodies;
        private readonly SimpleNode elseBody;
        internal IfNode(SimpleNode[] conditions, SimpleNode[] bodies, SimpleNode elseBody)
        {
            this.conditions = conditions; this.bodies = bodies; this.elseBody = elseBody;
        }

        public override bool Render(IInternalContextAdapter context, TextWriter writer)
        {
            for (int i = 0; i < conditions.Length; i++)
                if (ValueHelper.IsTrue(conditions[i].Value(context))) return bodies[i].Render(context, writer);
            if (elseBody != null) elseBody.Render(context, writer);
            return true;
        }
    }

    internal sealed class ForeachNode : SimpleNode
    {
        private readonly string name, counter;
        private readonly SimpleNode expr, body;
        internal ForeachNode(string name, string counter, SimpleNode expr, SimpleNode body)
        {
            this.name = name; this.counter = counter; this.expr = expr; this.body = body;
        }

        public override bool Render(IInternalContextAdapter context, TextWriter writer)
        {
            IEnumerable items = ValueHelper.AsEnumerable(expr.Value(context));
            if (items == null) return true;
            object oldItem = context.Get(name), oldCount = context.Get(counter);
            int i = 0;
            try
            {
                foreach (object item in items)
                {
                    context.Put(name, item);
                    context.Put(counter, ++i);
                    body.Render(context, writer);
                }
            }
            finally
            {
                Restore(context, name, oldItem);
                Restore(context, counter, oldCount);
            }
            return true;
        }

        private static void Restore(IInternalContextAdapter context, string key, object old)
        {
            if (old == null) context.Remove(key); else context.Put(key, old);
        }
    }

    // A user directive: arguments are children 0..n-1, a BLOCK directive's body is the last child.
    internal sealed class DirectiveNode : SimpleNode
    {
        private readonly RuntimeInstance rt;
        private readonly Type type;
        internal DirectiveNode(RuntimeInstance rt, Type type, INode[] children) { this.rt = rt; this.type = type; this.children = children; }

        public override object Value(IInternalContextAdapter context) { return null; }

        public override bool Render(IInternalContextAdapter context, TextWriter writer)
        {
            // A fresh directive is created on every render and its Init is never called. NVelocity
            // instead creates and initializes the directive once, when the node itself is
            // initialized.
            DirectiveBase d = (DirectiveBase)Activator.CreateInstance(type);
            d.runtimeServices = rt;
            d.Line = line;
            d.Column = column;
            d.Render(context, writer, this);
            return true;
        }
    }
}
