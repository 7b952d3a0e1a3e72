/*
 * Implements #parses, an include directive that renders another template into the current output
 * with variables scoped to that include. Render refuses when the include stack is too deep, strips
 * a query string off the path and puts its typed values into the context. It then applies an
 * optional second-argument map of scoped variables and a third-argument map of lasting ones, and
 * resolves the path against the including template's folder. A header.html or footer.html include
 * also renders a common header before it or a common footer after it. A finally block removes the
 * scoped keys and puts back the values they hid.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Collections.Specialized;
using NVelocity;
using NVelocity.App;
using NVelocity.Util;
using NVelocity.Context;
using NVelocity.Exception;
using NVelocity.Runtime.Parser.Node;
using NVelocity.Runtime.Resource;
using IXTEZO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using NVEngine.Tools;

namespace NVEngine.Directive
{
	
	public class ParsesDirective : NVelocity.Runtime.Directive.Directive
	{
        /// <summary>
        /// Read once when the class loads; these comma-separated keys start every render's removal
        /// list, so they are taken out of the context after each include unless the query string
        /// sets isglobal=true.
        /// </summary>
        private static string[] ClearParameter = NewTools.GetAppWebConfig("ClearParameter", false).Split(',');

		#region AssertArgument
		private bool AssertArgument( INode node )
		{
			bool result = true;
			if ( node.GetChild( 0 ) == null )
			{
				runtimeServices.Error( "#parses() error :  null argument" );
				result = false;
			}
			return result;
		}
		#endregion

		#region AssertNodeHasValue
		private  bool AssertNodeHasValue( INode node , IInternalContextAdapter context , out object value)
		{
			bool result = true;
            // A null argument value is logged and makes Render return false before anything is
            // written.
            value = node.GetChild(0).Value(context);
            if (value == null)
            {
                runtimeServices.Error("#parses() error :  null argument");
                result = false;
            }
			return result;
		}
		#endregion

		#region AssertTemplateStack
		private bool AssertTemplateStack( IInternalContextAdapter context )
		{
			bool result = true;
			object[] templateStack = ((IInternalHousekeepingContext) context).TemplateNameStack;
            // The limit comes from directive.parses.max.depth, default 20; once the stack of
            // template names has that many entries, the whole chain is logged as " > a > b" and
            // the include is refused.
            if (templateStack.Length >= runtimeServices.GetInt("directive.parses.max.depth", 20))
            {
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < templateStack.Length; i++)
                {
                    builder.AppendFormat(" > {0}", templateStack[i]);
                }
                runtimeServices.Error(string.Format("Max recursion depth reached ({0}) File stack:{1}", templateStack.Length, builder));
                result = false;
            }
			return result;
		}
		#endregion

		#region GetTemplate
		private Template GetTemplate( string arg , string encoding ,  IInternalContextAdapter context )
        {
            // Missing and unparsable templates are logged and rethrown to the caller; any other
            // failure is logged and yields null, which Render turns into a false return.
            try
            {
                // With NVTempHelp.IsVelocity the template comes from the static Velocity engine,
                // otherwise from this directive's runtime services.
                if (NVTempHelp.IsVelocity)
                {
                    return Velocity.GetTemplate(arg, encoding);
                }
                else
                {
                    return runtimeServices.GetTemplate(arg, encoding);
                }               
            }
            catch (NVelocity.Exception.ResourceNotFoundException)
            {
                runtimeServices.Error(string.Format("#parses(): cannot find template '{0}', called from template {1} at ({2}, {3})", arg, ((IInternalHousekeepingContext)context).CurrentTemplateName, this.Line, this.Column));
                throw;
            }
            catch (NVelocity.Exception.ParseErrorException)
            {
                runtimeServices.Error(string.Format("#parses(): syntax error in #parses()-ed template '{0}', called from template {1} at ({2}, {3})", arg, ((IInternalHousekeepingContext)context).CurrentTemplateName, this.Line, this.Column));
                throw;
            }
            catch (System.Exception e)
            {
                runtimeServices.Error(string.Format("#parses() : arg = {0}.  Exception : {1}", arg, e));
                return null;
			}
		}
		#endregion

        /// <summary>
        /// Parameters from the query and the dictionaries go into the context first. The path is
        /// then resolved against the current template's directory, and header, template and footer
        /// render. After that, even when a render fails, scoped keys are removed and saved values
        /// restored.
        /// </summary>
        public override bool Render(IInternalContextAdapter context, TextWriter writer, INode node)
        {    
            ///解析传入的参数的值        
            object val;
            // The depth check runs first, so an over-deep include does not evaluate its argument.
            if (!AssertTemplateStack(context) || !AssertNodeHasValue(node, context,out val))
            {
                return false;
            }            
            string arg = val.ToString();        
           
            // Included templates are read with the including resource's encoding, or with the
            // input.encoding property when there is no current resource.
            Resource resource = ((IInternalHousekeepingContext)context).CurrentResource;
            string encoding = null;
            if (resource == null)
            {
                encoding = (string)runtimeServices.GetProperty("input.encoding");
            }
            else
            {
                encoding = resource.Encoding;
            }
            
            Template template = null;
            // Holds context values hidden by scoped variables; they are put back in the finally
            // block.
            HybridDictionary hdVltContext = new HybridDictionary();

            // Keys to remove from the context after rendering; the list starts as a copy of the
            // configured list.
            List<string> ltParameterKeys = new List<string>(ClearParameter);
            
            //解析NV参数
            arg = VelocityContextPutParameter(arg, context, hdVltContext,ltParameterKeys);  

           
            ////解析value传入的值要解析的路径
            if (node.ChildrenCount > 1)
            {
                ///增加是否是全局变量的一次模板内的局部变量设定，设置这类才会只被本模板内的变量使用
                HybridDictionary parameterMap = node.GetChild(1).Value(context) as HybridDictionary;
                /// true:设置为是全局变量,false:设置为非全局变量
                if (parameterMap != null)
                {
                    object isglobal = parameterMap["isglobal"];
                    // Only the text "true", in any case, marks the map as global; its values are
                    // then put without being saved or scheduled for removal, so they outlast the
                    // include.
                    bool keepValues = isglobal != null && isglobal.ToString().ToLower().Equals("true");                   
                    foreach (string key in parameterMap.Keys)
                    {
                        object oldValue;
                        if (!keepValues)
                        {                   
                            // A non-null value already in the context is saved so it can be
                            // restored; a key that had no value is simply removed afterwards.
                            oldValue = context[key];
                            if (oldValue != null)
                            {
                                if (!hdVltContext.Contains(key))
                                {
                                    hdVltContext.Add(key, oldValue);
                                }
                                else
                                {
                                    hdVltContext[key] = oldValue;
                                }
                            }

                            ltParameterKeys.Add(key);
                        }
                        context.Put(key, parameterMap[key]);
                    }
                    // The isglobal key is put like any other entry of the map, and it is always
                    // scheduled for removal.
                    ltParameterKeys.Add("isglobal");
                }
            }
            if (node.ChildrenCount > 2)
            {
                /// ====判定是否有需要手动添加的值
                /// 
                HybridDictionary addedValues = node.GetChild(2).Value(context) as HybridDictionary;
                if (addedValues != null)
                {
                    /// 用添加的值判定
                    foreach (string key in addedValues.Keys)
                    {
                        context.Put(key, addedValues[key]);
                    }
                }
            }
            // Everything after the context changes sits in this try, so the finally cleanup runs
            // on an early false return and on an exception alike.
            try
            {
                #region 修复布局路径

                var temppath_global = NVTempHelp.Temppath;
                var temppath_mobile = NVTempHelp.MobileTempPath;
                // A curtemppath value in the context overrides the current template name as the
                // base for relative paths.
                var currentpath = context["curtemppath"] as string;
                if (string.IsNullOrEmpty(currentpath))
                {
                    currentpath = context.CurrentTemplateName;
                }
                // A base beginning with the text $temppath gets NVTempHelp.Temppath put in front
                // of it.
                if (currentpath.IndexOf("$temppath") == 0)
                {
                    currentpath = temppath_global + currentpath;
                }
                var index = currentpath.LastIndexOf('/');
                // A base with no slash, or with only one at its start, leaves arg as given;
                // otherwise arg is resolved against the base's folder, e.g. base
                // "skin/news/list.html" and arg "../common/top.html" give "skin/common/top.html".
                if (index > 0)
                {
                    arg = GetPath(currentpath.Substring(0, index), arg);                   
                }
                var lowerArg = arg.ToLower();
                // An nv file is one whose name after the last slash starts with "nv":
                // "skin/nvheader.html" is one, "skin/envy.html" is not; nv files get no header or
                // footer handling.
                var isNvFile = lowerArg.IndexOf("nv") > -1;
                if (isNvFile)
                {
                    string fileName = lowerArg;
                    int num = lowerArg.LastIndexOf("/");
                    if(num>0)
                    {
                        fileName=lowerArg.Substring(num + 1);
                    }
                    isNvFile = fileName.StartsWith("nv");
                }
                // The include counts as mobile when the lower-cased path contains
                // NVTempHelp.MobileTempPath; this picks the mobile folder for the default common
                // header and footer.
                var ismobile=lowerArg.IndexOf(temppath_mobile) > -1;
                #endregion

                #region 修复布局文件       
                   
                if (!isNvFile)
                {
                    #region Header

                    if (lowerArg.EndsWith("header.html"))
                    {
                        // An unset addHeader is treated as false only when the base had no slash
                        // and no pagetitle is set; otherwise an unset or true value renders the
                        // common header first.
                        bool? addHeader = context.Get("addHeader") as bool?;
                        if (!addHeader.HasValue)
                        {
                            if (index < 0 && context.Get("pagetitle") == null)
                            {
                                addHeader = false;
                            }
                        }
                        if (!false.Equals(addHeader))
                        {
                            // A header value in the context replaces the default
                            // common/nvheader.html under the global or mobile template path.
                            string newarg = context.Get("header") as string;
                            if (string.IsNullOrEmpty(newarg))
                            {
                                newarg = (ismobile ? temppath_mobile + "/" : temppath_global) + "common/nvheader.html";
                            }
                            template = GetTemplate(newarg, encoding, context);
                            if (template == null)
                            {
                                return false;
                            }
                            if (!RenderTemplate(template, newarg, writer, context))
                            {
                                return false;
                            }
                            // addHeader is set false so later header.html includes in this context
                            // skip the common header, and parsesHeader is set true.
                            context.Put("parsesHeader", true);
                            context.Put("addHeader", false);
                        }

                        // isDetailed defaults to false on every header.html include, whether or
                        // not the common header was rendered.
                        bool? isDetailed = context["isDetailed"] as bool?;
                        if (!isDetailed.HasValue)
                        {
                            isDetailed = false;
                            context.Put("isDetailed", isDetailed.Value);
                        }
                    }
                    #endregion
                }
                #endregion
                #region 区域模板
                // The requested template renders after any common header and before any common
                // footer.
                template = GetTemplate(arg, encoding, context);
                if (template == null)
                {
                    return false;
                }
                if (!RenderTemplate(template, arg, writer, context))
                {
                    return false;
                }
                #endregion

                if (!isNvFile)
                {
                    #region Footer
                    if (lowerArg.EndsWith("footer.html"))
                    {
                        /// ====判定Footer是否应该显示

                        bool? addFooter = context.Get("addFooter") as bool?;
                        // The footer rules mirror the header's: an unset addFooter counts as false
                        // only with no slash in the base and no pagetitle, footer in the context
                        // replaces common/nvfooter.html, and addFooter is then set false.
                        if (!addFooter.HasValue)
                        {
                            if (index < 0 && context.Get("pagetitle") == null)
                            {
                                addFooter = false;
                            }
                        }
                        if (!false.Equals(addFooter))
                        {
                            string newarg = context.Get("footer") as string;
                            if (string.IsNullOrEmpty(newarg))
                            {
                                newarg = (ismobile ? temppath_mobile + "/" : temppath_global) + "common/nvfooter.html";
                            }
                            template = GetTemplate(newarg, encoding, context);
                            if (template == null)
                            {
                                return false;
                            }
                            if (!RenderTemplate(template, newarg, writer, context))
                            {
                                return false;
                            }
                            context.Put("parsesFooter", true);
                            context.Put("addFooter", false);
                        }
                    }
                    #endregion
                }
            }
            finally
            {
                // Removal runs before restoring, so a key that is both scheduled and saved ends
                // with its saved value: a query page=2 over an existing page 1 leaves page 1
                // afterwards.
                foreach (string key in ltParameterKeys)
                {
                    context.Remove(key);
                }
                foreach (string key in hdVltContext.Keys)
                {
                    context.Put(key, hdVltContext[key]);
                }
            }           
            return true;
        }

        /// <summary>
        /// curPath must not be empty. A path starting with "/" is returned as is; otherwise only
        /// one leading "../" or "./" is handled: ("a/b/", "../c.html") gives "a/c.html", ("a/b",
        /// "./c.html") gives "a/b/c.html", and an empty curTempPath gives "/c.html".
        /// </summary>
        public static string GetPath(string curTempPath, string curPath)
        {
            if (curPath[0].Equals('/'))
            {
                return curPath;
            }
            curTempPath = curTempPath.TrimEnd('/');
            curPath = curPath.TrimStart('/');
            if (!string.IsNullOrEmpty(curTempPath))
            {
                var index = curTempPath.LastIndexOf('/');
                if (index > -1)
                {
                    var backPath = "../";
                    var nowPath = "./";
                    if (curPath.IndexOf(backPath) == 0)
                    {
                        curTempPath = curTempPath.Substring(0, index);
                        curPath = curPath.Substring(backPath.Length);
                    }
                    else if (curPath.IndexOf(nowPath) == 0)
                    {
                        curPath = curPath.Substring(nowPath.Length);
                    }
                }
            }
            return curTempPath + "/" + curPath;
        }

        /// <summary>
        /// Types a query value: true or false in any case; a whole number from 1 up with no leading
        /// zero, so "0" and "-3" stay strings; a decimal with one to four fraction digits, such as
        /// "0.5" or "12.75"; or one of five column words.
        /// </summary>
        public static readonly Regex TypeRegex = new Regex(
          "(?'bool'^(true|false)$)|" +
          "(?'int'^[1-9]\\d*$)|" +
          "(?'float'^(([1-9][0-9]*\\.[0-9]{1,4})|([0-9]\\.[0-9]{1,4}))$)|" +
          "(?'columntype'^(agent|help|news|product|project)$)",
          RegexOptions.IgnoreCase);

        public static string VelocityContextPutParameter(string path, IContext vltContext, HybridDictionary hd, List<string> keys)
        {
            // Only a '?' after the first character splits off a query, using the last '?'; "?a=1"
            // alone is kept whole as the path.
            var queryIndex = path.LastIndexOf('?');
            bool isglobal = false;/// 是否包含全局参数
            if (queryIndex > 0)
            {
                string parameter = path.Substring(queryIndex + 1);
                path = path.Substring(0, queryIndex);
                string[] parameters = parameter.Split('&');
                if (parameters != null)
                {
                    string[] pair = null;
                    foreach (string p in parameters)
                    {
                        if (!string.IsNullOrEmpty(p))
                        {
                        pair = p.Split('=');
                        // A piece counts only with exactly one '=', so "a=b=c" and "flag" are
                        // skipped; the name is lower-cased and the value is first kept as a
                        // string.
                        if (pair != null && pair.Length == 2)
                        {
                            object parameterValue = null;
                            string parameterName = pair[0].ToLower();
                            string matched = string.Empty;
                            parameterValue = pair[1];
                            Match mc = TypeRegex.Match(parameterValue.ToString());
                            switch (parameterName)
                            {
                                // For columntype, a matching word is parsed case-insensitively
                                // into the enum named IXTEZO.Web.API.ColumnType, found by name at
                                // run time; any other value stays a string, and no bool, int or
                                // float conversion is tried.
                                case "columntype": if (!string.IsNullOrEmpty(matched = mc.Groups["columntype"].Value))
                                    {
                                        Type type = Types.FindTypeInCurrentDomain("IXTEZO.Web.API.ColumnType");
                                        parameterValue = Enum.Parse(type, matched, true);
                                    } break;
                                default:
                                    // Other names try bool, then int, then float; e.g. "page=2"
                                    // matches the int group and goes through ComUtls.ParseInt,
                                    // while "q=abc" stays a string.
                                    if (!string.IsNullOrEmpty(matched = mc.Groups["bool"].Value))
                                    {
                                        parameterValue = ComUtls.ParseBool(matched, false);
                                    }
                                    else if (!string.IsNullOrEmpty(matched = mc.Groups["int"].Value))
                                    {
                                        parameterValue = ComUtls.ParseInt(matched, 0);
                                    }
                                    else if (!string.IsNullOrEmpty(matched = mc.Groups["float"].Value))
                                    {
                                        parameterValue = ComUtls.ParseFloat(matched, 0f);
                                    }
                                    break;
                            }

                            if (parameterValue != null)
                            {
                                // An existing value is saved in hd before being replaced, so
                                // Render's finally can put it back.
                                var vltValue = vltContext.Get(parameterName);
                                ///存储当前的值
                                if (vltValue != null)
                                {
                                    if (!hd.Contains(parameterName))
                                    {
                                        hd.Add(parameterName, vltValue);
                                    }
                                    else
                                    {
                                        hd[parameterName] = vltValue;
                                    }
                                }

                                // Every accepted name is scheduled for removal, whether or not it
                                // had a value before.
                                keys.Add(parameterName);

                                vltContext.Put(parameterName, parameterValue);
                            }

                            // isglobal counts only when the converted value's text, lower-cased,
                            // is "true".
                            if (!isglobal && parameterName.Equals("isglobal") && parameterValue.ToString().ToLower().Equals("true"))
                            {
                                isglobal = true;
                            }

                            keys.Add("isglobal");
                        }
                        }
                    }
                }
            }
            if (isglobal)
            {
                // keys is Render's list, so this also drops the configured ClearParameter keys and
                // every saved value; query values and those keys then stay in the context after
                // the include, and only keys Render adds afterwards are removed.
                foreach (string key in keys)
                {
                    hd.Remove(key);
                }
                keys.Clear();
            }
            return path;
        }

        private void GetFiles(string arg, TextWriter writer)
        {
        }

		#region RenderTemplate
		/// <summary>
		/// Pushes arg onto the template name stack, which feeds the depth check and becomes the
		/// base for nested relative paths, and pops it in finally even on failure; any render error
		/// is logged and rethrown as a plain Exception carrying arg and the message, so a true
		/// return means success.
		/// </summary>
		private bool RenderTemplate( Template template , string arg , TextWriter writer , IInternalContextAdapter context )
		{
			try
            {
				((IInternalHousekeepingContext)context).PushCurrentTemplateName( arg );
                GetFiles(arg, writer);
				( (SimpleNode) template.Data ).Render( context, writer );
			}
            catch (System.Exception ex)
            {
                Log.Error(ex);
                Log.Debug(arg);
                throw new System.Exception("Temp Error：" + arg + "\r\n" + ex.Message);
            }
			finally
			{
				((IInternalHousekeepingContext)context).PopCurrentTemplateName();
			}
			return true;
		}
		#endregion

		#region Name
		public override string Name
		{
			// Templates call this directive as #parses; assignments to Name are ignored.
			get{ return "parses"; }
            set { }
		}
		#endregion

		#region Type
		public override NVelocity.Runtime.Directive.DirectiveType Type
		{
			// A line directive, so it takes arguments but has no body or #end.
			get{ return NVelocity.Runtime.Directive.DirectiveType.LINE; }
		}		
		#endregion
        
    }
}
