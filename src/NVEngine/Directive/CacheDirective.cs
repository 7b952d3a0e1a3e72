using System;
using System.Linq;
using IXTEZO;
using System.IO;
using NVelocity.Runtime.Parser.Node;
using System.Collections;
using System.Collections.Specialized;
using NVelocity.Context;
using System.Web;
using IXTEZO.Utls;


namespace NVEngine.Directive
{
    /// <summary>
    /// 接受2个参数加大括号
    /// </summary>
    public class CacheDirective : global::NVelocity.Runtime.Directive.Directive
    {
        public override string Name
        {
            get { return "cache"; }
            set { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Usage: #cache(name minutes [variable-name list] $variables) { body }. At least two
        /// children are required: the name and the body, which is always the last child.
        /// </summary>
        public override bool Render(IInternalContextAdapter context, TextWriter writer, INode node)
        {
            //#cache('test1' 14400 $NginEV $Request.Url){
            //参数1缓存名
            //参数2缓存时间
            //参数3-n 缓存标识变量
            //内容
            //}
            if (node.ChildrenCount < 2)
                throw new NotSupportedException("cache directive error: 请设置参数！");
            INode keyNode = node.GetChild(0);
            string key = NVTempHelp.NVCache + keyNode.Value(context).ToString().Trim();//缓存名称
            // The value is passed to AddMinutes, so it counts minutes; 14400 keeps an entry for 10
            // days. With only two children it defaults to 30.
            int cacheMinutes = node.ChildrenCount > 2 ? node.GetChild(1).Value(context).ParseInt(30) : 30;//缓存时间
            // Arguments three to n identify the entry: a first argument that is an ArrayList names
            // context variables, and every other argument counts with its own value.
            ArrayList hashCodeList = node.ChildrenCount > 3 ? node.GetChild(2).Value(context) as ArrayList : null;//缓存标识
            INode body = node.GetChild(node.ChildrenCount - 1);//内容
            string bodyStr = body.Literal.Trim();//缓存内容
            string str = string.Empty;
            //缓存标识
            string hashKey = key + "_" + bodyStr.GetHashCode();
            //标识变量处理
            if (node.ChildrenCount > 3)
            {
                hashKey += "_";
                HybridDictionary dic = new HybridDictionary();
                // A name listed twice keeps a single entry.
                foreach (string k in hashCodeList ?? new ArrayList())
                {
                    if (!dic.Contains(k))
                    {
                        dic.Add(k, context[k]);
                    }
                    else
                        dic[k] = context[k];
                }
                for (int i = hashCodeList == null ? 2 : 3; i < node.ChildrenCount - 1; i++)
                    dic[node.GetChild(i).Literal] = node.GetChild(i).Value(context);
                hashKey += UserControlDirective.GetHashCode(string.Empty, dic);
            }
            str = ComUtls.GetCache(hashKey) as string;
            // An empty rendered result is never served from cache, so such a block renders on
            // every request.
            if (!string.IsNullOrEmpty(str))
            {
                writer.Write(str);
                return true;
            }
            using (StringWriter sw = new StringWriter())
            {
                body.Render(context, sw);
                str = sw.ToString();
            }
            ComUtls.AddCache(hashKey, str, DateTime.Now.AddMinutes(cacheMinutes));
            writer.Write(str);
            return true;
        }
        public override global::NVelocity.Runtime.Directive.DirectiveType Type
        {
            get { return global::NVelocity.Runtime.Directive.DirectiveType.BLOCK; }
        }
    }

}
