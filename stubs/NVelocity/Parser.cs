// Stand-in for the NVelocity template engine: the template parser (text, comments, references, directives, expressions).
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using NVelocity.Exception;
using NVelocity.Runtime.Parser.Node;
using DirectiveType = NVelocity.Runtime.Directive.DirectiveType;

namespace NVelocity.Runtime
{
    internal sealed class TemplateParser
    {
        private readonly RuntimeInstance rt;
        private readonly string s, name;
        private readonly List<int> lineStarts = new List<int>();
        private readonly int fixedLine, fixedColumn; // > 0: a sub-parse of a string literal reports this position
        private int pos;
        private bool words; // bare words allowed (directive arguments)
        private string term; // terminator met by the last ParseNodes: "end", "else", "elseif" or null
        private int termStart;

        internal TemplateParser(RuntimeInstance rt, string text, string name, int fixedLine = 0, int fixedColumn = 0)
        {
            this.rt = rt; s = text; this.name = name; this.fixedLine = fixedLine; this.fixedColumn = fixedColumn;
            lineStarts.Add(0);
            for (int i = 0; i < s.Length; i++) if (s[i] == '\n') lineStarts.Add(i + 1);
        }

        internal SimpleNode ParseTemplate()
        {
            SimpleNode root = Seq(0, ParseNodes(), s);
            if (term != null) throw Error(termStart, "unexpected #" + term);
            return root;
        }

        // ---- positions and errors

        private void LineCol(int offset, out int line, out int col)
        {
            if (fixedLine > 0) { line = fixedLine; col = fixedColumn; return; }
            int i = lineStarts.BinarySearch(offset);
            if (i < 0) i = ~i - 1;
            line = i + 1; col = offset - lineStarts[i] + 1;
        }

        private T At<T>(T node, int offset) where T : SimpleNode
        {
            LineCol(offset, out node.line, out node.column);
            return node;
        }

        private ParseErrorException Error(int offset, string message)
        {
            int line, col;
            LineCol(offset, out line, out col);
            return new ParseErrorException(string.Format("Parse error in template '{0}' at line {1}, column {2}: {3}", name, line, col, message));
        }

        private SimpleNode Seq(int offset, List<INode> nodes, string literal)
        {
            SimpleNode n = At(new SimpleNode(), offset);
            n.children = nodes.ToArray();
            n.literal = literal;
            return n;
        }

        private static bool IsIdentStart(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_'; }
        private static bool IsIdentPart(char c) { return IsIdentStart(c) || (c >= '0' && c <= '9'); }
        private bool Is(int p, char c) { return p < s.Length && s[p] == c; }

        private string Ident(ref int p)
        {
            int start = p;
            while (p < s.Length && IsIdentPart(s[p])) p++;
            return s.Substring(start, p - start);
        }

        // ---- template text

        private List<INode> ParseNodes()
        {
            List<INode> list = new List<INode>();
            StringBuilder text = new StringBuilder();
            int textStart = pos;
            while (pos < s.Length)
            {
                char c = s[pos];
                if (c == '#')
                {
                    if (Is(pos + 1, '#'))
                    {
                        int nl = s.IndexOf('\n', pos);
                        pos = nl < 0 ? s.Length : nl + 1; continue;
                    }
                    if (Is(pos + 1, '*'))
                    {
                        int e = s.IndexOf("*#", pos + 2, System.StringComparison.Ordinal);
                        if (e < 0) throw Error(pos, "unterminated #* comment");
                        pos = e + 2; continue;
                    }
                    int start = pos, after;
                    string dn = DirectiveName(out after);
                    if (dn == "end" || dn == "else" || dn == "elseif")
                    {
                        Flush(list, text, textStart);
                        term = dn; termStart = start; pos = after;
                        return list;
                    }
                    SimpleNode node = null;
                    // Only set, if, foreach and registered user directives become nodes.
                    // NVelocity's built-in #macro, #parse, #include and #stop fall through as
                    // plain text here.
                    if (dn == "set") node = ParseSet(start, after);
                    else if (dn == "if") node = ParseIf(start, after);
                    else if (dn == "foreach") node = ParseForeach(start, after);
                    else if (dn != null && rt.Directives.ContainsKey(dn)) node = ParseDirective(start, after, dn);
                    if (node != null)
                    {
                        Flush(list, text, textStart);
                        list.Add(node); continue;
                    }
                }
                else if (c == '$')
                {
                    int start = pos;
                    SimpleNode r = ParseReference(true);
                    if (r != null)
                    {
                        Flush(list, text, textStart);
                        list.Add(r); continue;
                    }
                    pos = start;
                }
                if (text.Length == 0) textStart = pos;
                text.Append(c); pos++;
            }
            Flush(list, text, textStart);
            term = null; // nested blocks may have set it
            return list;
        }

        private void Flush(List<INode> list, StringBuilder text, int textStart)
        {
            if (text.Length == 0) return;
            list.Add(At(new TextNode(text.ToString()), textStart));
            text.Length = 0;
        }

        // "#name" at pos; null when none.
        private string DirectiveName(out int after)
        {
            int p = pos + 1;
            after = p;
            if (p >= s.Length || !IsIdentStart(s[p])) return null;
            string id = Ident(ref p);
            after = p;
            return id;
        }

        private void SkipSpaces() { while (Is(pos, ' ') || Is(pos, '\t')) pos++; }
        private void SkipWs() { while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++; }

        private void Expect(char c, string what)
        {
            SkipWs();
            if (!Is(pos, c)) throw Error(pos, "expected '" + c + "' " + what);
            pos++;
        }

        private SimpleNode Body(int start, string directive)
        {
            int bodyStart = pos;
            List<INode> nodes = ParseNodes();
            if (term == null) throw Error(start, "#" + directive + " is missing its #end");
            return Seq(bodyStart, nodes, s.Substring(bodyStart, termStart - bodyStart));
        }

        private string SimpleVariable(string directive)
        {
            SkipWs();
            int p = pos;
            if (!Is(pos, '$')) throw Error(pos, "#" + directive + " expects a $variable");
            ReferenceNode r = (ReferenceNode)ParseReference(false);
            if (r.Segments.Length > 0) throw Error(p, "#" + directive + " expects a simple $variable");
            return r.RootName;
        }

        private SimpleNode ParseSet(int start, int after)
        {
            pos = after; SkipSpaces();
            Expect('(', "after #set");
            string var = SimpleVariable("set");
            Expect('=', "in #set");
            SimpleNode e = ParseExpression();
            Expect(')', "to close #set");
            return At(new SetNode(var, e), start);
        }

        private SimpleNode ParseIf(int start, int after)
        {
            List<SimpleNode> conds = new List<SimpleNode>(), bodies = new List<SimpleNode>();
            SimpleNode elseBody = null;
            string kw = "if";
            pos = after;
            while (true)
            {
                SkipSpaces();
                Expect('(', "after #" + kw);
                conds.Add(ParseExpression());
                Expect(')', "to close #" + kw);
                bodies.Add(Body(start, "if"));
                if (term == "end") break;
                if (term == "else")
                {
                    elseBody = Body(start, "if");
                    if (term != "end") throw Error(termStart, "#" + term + " after #else");
                    break;
                }
                kw = "elseif";
            }
            return At(new IfNode(conds.ToArray(), bodies.ToArray(), elseBody), start);
        }

        private SimpleNode ParseForeach(int start, int after)
        {
            pos = after; SkipSpaces();
            Expect('(', "after #foreach");
            string var = SimpleVariable("foreach");
            SkipWs();
            int p = pos;
            if (Ident(ref p) != "in") throw Error(pos, "expected 'in' in #foreach");
            pos = p;
            SimpleNode e = ParseExpression();
            Expect(')', "to close #foreach");
            SimpleNode body = Body(start, "foreach");
            if (term != "end") throw Error(termStart, "#" + term + " inside #foreach");
            return At(new ForeachNode(var, rt.CounterName, e, body), start);
        }

        private SimpleNode ParseDirective(int start, int after, string dn)
        {
            DirectiveInfo info = rt.Directives[dn];
            List<INode> children = new List<INode>();
            pos = after; SkipSpaces();
            if (Is(pos, '('))
            {
                pos++;
                while (true)
                {
                    SkipWs();
                    if (pos >= s.Length) throw Error(start, "#" + dn + "( is not closed");
                    if (s[pos] == ')') { pos++; break; }
                    int argStart = pos;
                    words = true;
                    SimpleNode arg;
                    try { arg = ParseExpression(); } finally { words = false; }
                    arg.literal = s.Substring(argStart, pos - argStart);
                    children.Add(arg);
                    SkipWs();
                    if (Is(pos, ',')) pos++;
                }
            }
            else pos = after;
            if (info.Kind == DirectiveType.BLOCK)
            {
                children.Add(Body(start, dn));
                if (term != "end") throw Error(termStart, "#" + term + " inside #" + dn);
            }
            DirectiveNode node = At(new DirectiveNode(rt, info.Type, children.ToArray()), start);
            node.literal = s.Substring(start, pos - start);
            return node;
        }

        // ---- references

        // At '$'. In text mode returns null when this is no reference (the '$' is then text).
        private SimpleNode ParseReference(bool textMode)
        {
            int start = pos, p = pos + 1;
            bool quiet = Is(p, '!');
            if (quiet) p++;
            bool brace = Is(p, '{');
            if (brace) p++;
            if (p >= s.Length || !IsIdentStart(s[p]))
            {
                if (textMode) return null;
                throw Error(start, "invalid reference");
            }
            string root = Ident(ref p);
            List<RefSegment> segs = new List<RefSegment>();
            while (Is(p, '.') && p + 1 < s.Length && IsIdentStart(s[p + 1]))
            {
                int q = p + 1;
                string id = Ident(ref q);
                SimpleNode[] args = null;
                if (Is(q, '('))
                {
                    pos = q + 1;
                    if (!textMode) args = ParseArguments();
                    else
                    {
                        // In text a call that does not parse ends the reference (e.g. jQuery code).
                        try { args = ParseArguments(); }
                        catch (ParseErrorException) { break; }
                    }
                    q = pos;
                }
                segs.Add(new RefSegment { Name = id, Args = args });
                p = q;
            }
            if (brace)
            {
                if (!Is(p, '}'))
                {
                    if (textMode) return null;
                    throw Error(start, "expected '}' to close ${");
                }
                p++;
            }
            pos = p;
            ReferenceNode r = At(new ReferenceNode(rt, root, segs.ToArray(), quiet), start);
            r.literal = s.Substring(start, p - start);
            return r;
        }

        private SimpleNode[] ParseArguments()
        {
            List<SimpleNode> args = new List<SimpleNode>();
            bool saved = words;
            words = false;
            try
            {
                SkipWs();
                if (Is(pos, ')')) { pos++; return args.ToArray(); }
                while (true)
                {
                    args.Add(ParseExpression());
                    SkipWs();
                    if (Is(pos, ',')) { pos++; continue; }
                    if (Is(pos, ')')) { pos++; return args.ToArray(); }
                    throw Error(pos, "expected ',' or ')' in method arguments");
                }
            }
            finally { words = saved; }
        }

        // ---- expressions

        // Consumes op (after optional whitespace) when present.
        private bool Op(string op)
        {
            int save = pos;
            SkipWs();
            if (string.CompareOrdinal(s, pos, op, 0, op.Length) == 0)
            {
                int end = pos + op.Length;
                bool ok = !((op == "<" || op == ">" || op == "!") && Is(end, '='));
                if (ok) { pos = end; return true; }
            }
            pos = save;
            return false;
        }

        private SimpleNode Binary(string op, SimpleNode l, SimpleNode r, int start)
        {
            return At(new BinaryNode(op, l, r), start);
        }

        /// <summary>
        /// The grammar has no arithmetic operators (+, -, *, /, %), which Velocity supports in
        /// expressions.
        /// </summary>
        private SimpleNode ParseExpression() { return ParseOr(); }

        private SimpleNode ParseOr()
        {
            int st = pos;
            SimpleNode l = ParseAnd();
            while (Op("||")) l = Binary("||", l, ParseAnd(), st);
            return l;
        }

        private SimpleNode ParseAnd()
        {
            int st = pos;
            SimpleNode l = ParseEquality();
            while (Op("&&")) l = Binary("&&", l, ParseEquality(), st);
            return l;
        }

        private SimpleNode ParseEquality()
        {
            int st = pos;
            SimpleNode l = ParseRelational();
            while (true)
            {
                if (Op("==")) l = Binary("==", l, ParseRelational(), st);
                else if (Op("!=")) l = Binary("!=", l, ParseRelational(), st);
                else return l;
            }
        }

        private SimpleNode ParseRelational()
        {
            int st = pos;
            SimpleNode l = ParseUnary();
            while (true)
            {
                string op = Op("<=") ? "<=" : Op(">=") ? ">=" : Op("<") ? "<" : Op(">") ? ">" : null;
                if (op == null) return l;
                l = Binary(op, l, ParseUnary(), st);
            }
        }

        private SimpleNode ParseUnary()
        {
            SkipWs();
            int st = pos;
            if (Op("!")) return At(new UnaryNode(ParseUnary()), st);
            return ParsePrimary();
        }

        private SimpleNode ParsePrimary()
        {
            SkipWs();
            if (pos >= s.Length) throw Error(pos, "unexpected end of expression");
            int st = pos;
            char c = s[pos];
            if (c == '"' || c == '\'') return ParseString(c);
            if (c >= '0' && c <= '9') return ParseNumber();
            if (c == '$') return ParseReference(false);
            if (c == '(')
            {
                pos++;
                SimpleNode e = ParseExpression();
                Expect(')', "to close '('");
                return e;
            }
            // Velocity's range form such as [1..5] is not parsed here: the number is read, then
            // Expect fails at the first dot with a parse error.
            if (c == '[')
            {
                pos++;
                List<SimpleNode> items = new List<SimpleNode>();
                SkipWs();
                if (Is(pos, ']')) pos++;
                else
                {
                    while (true)
                    {
                        items.Add(ParseExpression());
                        SkipWs();
                        if (Is(pos, ',')) { pos++; continue; }
                        Expect(']', "to close a list");
                        break;
                    }
                }
                return At(new ListNode(items.ToArray()), st);
            }
            if (c == '{')
            {
                pos++;
                List<SimpleNode> keys = new List<SimpleNode>(), values = new List<SimpleNode>();
                SkipWs();
                if (Is(pos, '}')) pos++;
                else
                {
                    while (true)
                    {
                        keys.Add(ParseExpression());
                        Expect(':', "in a map");
                        values.Add(ParseExpression());
                        SkipWs();
                        if (Is(pos, ',')) { pos++; continue; }
                        Expect('}', "to close a map");
                        break;
                    }
                }
                return At(new MapNode(keys.ToArray(), values.ToArray()), st);
            }
            if (IsIdentStart(c))
            {
                string id = Ident(ref pos);
                if (id == "true" || id == "false") return At(new ConstNode(id == "true"), st);
                if (words) return At(new ConstNode(id), st);
                pos = st;
            }
            throw Error(pos, "unexpected '" + c + "' in expression");
        }

        private SimpleNode ParseString(char quote)
        {
            int st = pos;
            StringBuilder sb = new StringBuilder();
            pos++;
            while (true)
            {
                if (pos >= s.Length) throw Error(st, "unterminated string");
                char c = s[pos];
                if (quote == '"' && c == '\\' && Is(pos + 1, '"')) { sb.Append('"'); pos += 2; continue; }
                pos++;
                if (c == quote) break;
                sb.Append(c);
            }
            string text = sb.ToString();
            if (quote == '\'' || (text.IndexOf('$') < 0 && text.IndexOf('#') < 0)) return At(new ConstNode(text), st);
            int line, col;
            LineCol(st, out line, out col);
            SimpleNode content = new TemplateParser(rt, text, name, line, col).ParseTemplate();
            return At(new InterpolatedNode(content), st);
        }

        /// <summary>
        /// Reads unsigned digits only, whereas Velocity's grammar also accepts a leading minus in
        /// integer literals.
        /// </summary>
        private SimpleNode ParseNumber()
        {
            int st = pos;
            while (pos < s.Length && char.IsDigit(s[pos])) pos++;
            string digits = s.Substring(st, pos - st);
            int i; long l;
            object v = int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out i) ? (object)i
                : long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out l) ? (object)l
                : double.Parse(digits, CultureInfo.InvariantCulture);
            return At(new ConstNode(v), st);
        }
    }
}
