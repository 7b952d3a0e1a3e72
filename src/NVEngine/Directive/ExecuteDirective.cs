namespace NVEngine.Directive
{
    using System;
    using System.IO;
    using System.Web;
    using System.Web.UI;
    using System.Web.Compilation;
    using NVelocity;
    using NVelocity.Context;
    using NVelocity.Exception;
    using NVelocity.Runtime;
    using NVelocity.Runtime.Directive;
    using NVelocity.Runtime.Parser;
    using NVelocity.Runtime.Parser.Node;

    public class ExecuteDirective : Directive
    {
        /// <summary>
        /// Generated pages are written under this virtual folder, so the application needs write
        /// access to it.
        /// </summary>
        private const string TEMP_PATH = "/Template/Temporary/";

        public override string Name
        {
            get
            {
                return "execute";
            }
            set
            {
            }
        }

        /// <summary>
        /// Return type of this directive.
        /// </summary>
        public override DirectiveType Type
        {
            get
            {
                // As a block directive, its body arrives as the node's child.
                return DirectiveType.BLOCK;
            }
        }

        /// <summary>
        /// render(InternalContextAdapter context, TextWriter writer, INode node)
        /// </summary>
        /// <param name="NContext">
        /// A InternalContextAdapter to use.
        /// </param>
        /// <param name="writer">
        /// TextWriter containing data thats been output.
        /// Note: This could be empty if nothing has been output from the template itself.
        /// (such as when a parse() method is called)
        /// </param>
        /// <param name="Node">
        /// A INode to use.
        /// </param>
        /// <returns>
        /// Returns true if the method exected successfully.
        /// </returns>
        public override bool Render(IInternalContextAdapter NContext, TextWriter writer, INode node)
        {
            INode firstChild = null;
            HttpContext context = HttpContext.Current;

            string text = string.Empty;
            // Renders nothing and returns false when there is no HTTP request, more than one
            // child, or an empty body.
            if (context == null || node.ChildrenCount > 1 || (firstChild = node.GetChild(node.ChildrenCount - 1)) == null || string.IsNullOrEmpty(text = firstChild.Literal))
            {
                return false;
            }
            // Removes comment markers anywhere in the body, not only at its ends.
            text = text.Replace("#*", "").Replace("*#", "").Replace("##", "").Trim();
            // 计算哈希值
            int hash = text.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("  ", " ").Trim().GetHashCode();
            // A hash of -12345 gives "execute-12345.aspx".
            string vtuName = "execute" + hash.ToString() + ".aspx";
            string vtuPath = context.Server.MapPath(TEMP_PATH + vtuName);
            // The file is written only when absent, so an existing page for a hash is reused
            // unchanged.
            if (!File.Exists(vtuPath))
            {
                string header = "<%@ Page Language=\"C#\"%>\r\n";
                // The header pulls the context from Page.Items, so code in the body can use
                // NContext.
                header += "<%NVelocity.Context.IInternalContextAdapter NContext = this.Items[\"NContext\"] as NVelocity.Context.IInternalContextAdapter;%>\r\n";
                text = header + text;
                IXTEZO.Utls.IOUtls.WriteFile(vtuPath, text);
            }
            // BuildManager needs the virtual path; the physical path was only for file access.
            vtuPath = TEMP_PATH + vtuName;
            TextWriter tw = new StringWriter();
            try
            {
                Page page = BuildManager.CreateInstanceFromVirtualPath(vtuPath, typeof(Page)) as Page;
                // Key must match "NContext" in the generated header.
                page.Items.Add("NContext", NContext);
                context.Server.Execute(page, tw, true);
                // Writing the StringWriter writes its collected text.
                writer.Write(tw);
            }
            catch (Exception e)
            {
                Log.Error(e);
                // On failure the body text and an error message are written instead, and the
                // method still returns true.
                writer.Write("执行：" + text + "\r\n出错");
            }
            finally
            {
                tw.Close();
            }
            return true;
        }
    }
}
