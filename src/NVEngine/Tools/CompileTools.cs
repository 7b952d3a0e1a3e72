/*
 * Compiles C# at run time, either from source text or from a proxy generated from a web service's
 * WSDL, and calls web service methods through reflection on those proxies. InvokeWebService turns
 * the URL into a number that names both the proxy namespace and the DLL, then looks the proxy type
 * up in the shared TypeCaches table. Only on a miss does it call CompileWebService, which
 * downloads the WSDL, generates and compiles the proxy, and writes it into /bin/ unless that DLL
 * already exists. Compile builds arbitrary source against every loaded assembly except excluded
 * ones, either in memory or, when a "dllname" entry is given, into a Dynamic_ file in /bin/.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using IXTEZO.Utls;
using System.CodeDom;
using System.Web.Services.Description;
using System.Web.Services;

namespace NVEngine.Tools
{
    #region 动态编译工具
    public class CompileTools
    {
        /// <summary>
        /// Fixed numbers for a few service URLs, used by InvokeWebService instead of
        /// url.GetHashCode(), whose value the runtime does not promise to keep across versions, so
        /// those URLs always map to the same namespace and DLL name.
        /// </summary>
        private static Hashtable _StringToHashCode = null;
        private static Hashtable StringToHashCode
        {
            get {
                if (_StringToHashCode == null)
                {
                    // Filled first, then published, so other callers never see a part of it.
                    Hashtable hashCodes = new Hashtable();
                    hashCodes.Add("http://service-a.example:88/WebService.asmx", 495631890);
                    hashCodes.Add("http://service-b.example:88/WebService.asmx", 7851622);
                    hashCodes.Add("http://service-c.example:88/WebService.asmx", 242047408);
                    _StringToHashCode = hashCodes;
                }
                return _StringToHashCode;
            }
        }

        /// <summary>
        /// Site-relative folder that receives compiled DLLs.
        /// </summary>
        public const string DllFolder = "/bin/";
        public const string CompileDllPrefix ="Dynamic_";
        /// <summary>
        /// These names are matched as substrings of an assembly's file path; "Dynamic" also matches
        /// the Dynamic_ prefix, so DLLs this class wrote are never referenced by a later Compile.
        /// </summary>
        public const string NoReferencedAssemblies = "Dynamic|Oran|UrlRewriter|VMoom|Brettle|FormDB|AntiXSSLibrary|Interop|SQLDMO";
        /// <summary>
        /// 动态编译一个DLL文件
        /// </summary>
        /// <param name="codes">要编译的代码文本 例如：string Code="public class TestCompile{ public int RunService(string v1,string v2){ return new { v1 = v1, v2 = v2 }; } }"</param>
        /// <returns></returns>
        public static Assembly Compile(string[] codes)
        {
            // Same as the two-argument form with no options, so the assembly is compiled in memory
            // only.
            return Compile(codes, null);
        }

        /// <summary>
        /// 动态编译一个DLL文件
        /// </summary>
        /// <param name="codes">要编译的代码文本 例如：string Code="public class TestCompile{ public int RunService(string v1,string v2){ return new { v1 = v1, v2 = v2 }; } }"</param>
        /// <returns></returns>
        public static Assembly Compile(string[] codes, Dictionary<string, string> dic)
        {
            CSharpCodeProvider compiler = new CSharpCodeProvider();
            CompilerParameters cp = new CompilerParameters();
            AppDomain currentDomain = AppDomain.CurrentDomain;
            Assembly[] assemblies = currentDomain.GetAssemblies();
            string[] excludedAssemblies = NoReferencedAssemblies.Split('|');//不允许引用的DLL

            #region 引用DLL
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly a = assemblies[i];
                // GAC assemblies are added by location without checking the excluded names.
                if (a.GlobalAssemblyCache)
                {            
                    //全局装配件不需要拷贝
                    cp.ReferencedAssemblies.Add(a.Location);
                    continue;
                }
                // A dynamic or in-memory assembly has no Location and could not be passed as a
                // reference.
                if (a.IsDynamic || a.FullName.Contains("Version=0.0.0.0"))
                    continue;           //不引用动态生成的程序集

                string location = a.Location;
                bool referenced = true;
             
                foreach (string s in excludedAssemblies)
                {
                    // The match is case-sensitive and runs on the whole path, so a folder name
                    // containing one of the words excludes every assembly inside it.
                    if (location.Contains(s))
                    {
                        referenced = false;
                        break;
                    }
                }
                if (referenced)
                {
                    cp.ReferencedAssemblies.Add(location);
                }
            }
            #endregion
            string dllFile = string.Empty;
            // Compiled in memory unless a non-empty dllname entry switches to a file below.
            cp.GenerateInMemory = true;


            if (dic != null && dic.Count > 0 && dic.ContainsKey("dllname"))
            {
                if (!string.IsNullOrEmpty(dllFile = dic["dllname"].ToString()))
                {        
                         //  1：使用内存方式把IL编译成程序集
                        //2：加载并执行
                        string mapPath = IOUtls.GetMapPath(DllFolder);
                        // Scans every source for a marker such as //[Tools("Key", "Value")], which
                        // adds Key → Value to the caller's dictionary; Add throws if Key is
                        // already present.
                        Regex rg = new Regex(@"//\[Tools\(""(\S*)""[^""]*""(\S*)""\)\]");
                        for (int i = 0; i < codes.Length; i++)
                        {
                            Match m = rg.Match(codes[i]);
                            if(m.Success)
                                dic.Add(m.Groups[1].Value, m.Groups[2].Value);
                        }
                        cp.GenerateInMemory = false;
                        // Example: dllname "Report" writes Dynamic_Report.dll into the mapped
                        // /bin/ folder.
                        cp.OutputAssembly = mapPath + CompileDllPrefix + dllFile + ".dll";//在目录下生成程序集动态链接库
                }
                    
            }
            #region
            cp.IncludeDebugInformation = false;
            cp.GenerateExecutable = false;
            cp.CompilerOptions = "/target:library /optimize";
            #endregion
            CompilerResults cr = compiler.CompileAssemblyFromSource(cp, codes);
            #region 错误处理
            // Every entry in cr.Errors, warnings included, goes into one exception message, one
            // per line.
            if (cr.Errors.HasErrors)
            {
                StringBuilder stringBuilder = new StringBuilder();
                foreach (CompilerError err in cr.Errors)
                {
                    stringBuilder.Append(err.ToString());
                    stringBuilder.Append(System.Environment.NewLine);
                }
                throw new Exception(stringBuilder.ToString());
            }
            #endregion

            // With GenerateInMemory false, the assembly is loaded from the written file.
            return cr.CompiledAssembly;
        }



        #region SoapMessage

        private static readonly Hashtable TypeCaches = new Hashtable();
        /// <summary>
        /// 获取某一类型已缓存的类型并加载成功，以避免重复调用asm.GetType()去检查这些类型是否可用。
        /// </summary>
        /// <param name="type"></param>
        /// <returns>已加载成功的类型</returns>
        public static Type GetTypeCache(string type)
        {
            // Hashtable allows reads alongside a single writer, so only the add is locked.
            Type t = TypeCaches[type] as Type;
            if (t == null)
            {
                // A type that cannot be found is not stored, so every later call for that name
                // searches again.
                t = Types.FindTypeInCurrentDomain(type);
                lock (TypeCaches)
                {
                    // Another thread may have added the same name meanwhile; the check stops
                    // Hashtable.Add from throwing on the duplicate key.
                    if (t != null && !TypeCaches.ContainsKey(type))
                    {
                        TypeCaches.Add(type, t);
                    }
                }
            }
            return t;
        }
        /// <summary>
        /// 添加类型缓存，若类型已缓存，则新的类型将覆盖已缓存的类型。
        /// </summary>
        /// <param name="type"></param>
        /// <param name="cachedType"></param>
        public static void SetCacheType(string type, Type cachedType)
        {
            lock (TypeCaches)
            {
                Type t = TypeCaches[type] as Type;
                if (t == null)
                {
                    TypeCaches.Add(type, cachedType);
                }
                else
                {
                    TypeCaches[type] = cachedType;
                }
            }
        }
        /// <summary>
        /// 清除类型缓存
        /// </summary>
        public static void ClearTypeCache()
        {
            TypeCaches.Clear();
        }
        /// <summary>
        /// 获取Web Service的类名。
        /// 原理是：Web Service的文件分为aaa.asmx,aaa.cs，其中aaa是类名，还有一个与类名相同的as文件。通过分析url，拆分出类名。
        /// </summary>
        /// <param name="wsUrl"></param>
        /// <returns></returns>
        public static string GetWsClassName(string wsUrl)
        {
            // Takes the last '/' segment up to its first dot: …/Service.asmx and
            // …/Service.asmx?op=x both give "Service", and a URL ending in '/' gives an empty
            // name.
            string[] parts = wsUrl.Split('/');
            string[] nameParts = parts[parts.Length - 1].Split('.');
            return nameParts[0];
        }
        /// <summary>
        /// 动态编译WebService并返回类型的编译程序集
        /// </summary>
        /// <param name="namespace">C#代码的命名空间</param>
        /// <param name="url">webservic地址</param>
        /// <param name="classname">webservic名</param>
        /// <returns></returns>
        public static Assembly CompileWebService(string @namespace, string url, ref string classname)
        {
            return CompileWebService(@namespace, url, ref classname, string.Empty);
        }
        /// <summary>
        /// 动态编译WebService并返回类型的编译程序集
        /// </summary>
        /// <param name="namespace">C#代码的命名空间</param>
        /// <param name="url">webservic地址</param>
        /// <param name="classname">webservic名</param>
        /// <param name="dllname">dll名</param>
        /// <returns></returns>
        public static Assembly CompileWebService(string @namespace, string url, ref string classname, string dllname)
        {
            #region 获取WSDL描述文本
            //获取WSDL 
            ServiceDescription sd;
            // "?WSDL" is appended directly, so url must carry no query string of its own.
            using (System.Net.WebClient wc = new System.Net.WebClient())
            using (Stream stream = wc.OpenRead(url + "?WSDL"))//访问的webservic地址，后面加“？WSDL”直接在浏览器打开看一看吧。
                sd = ServiceDescription.Read(stream);
            // The caller's classname is replaced by the name of the first service in the WSDL.
            classname = sd.Services[0].Name;
            #endregion
            #region 获取WSDL服务描述文本
            //创建服务说明导入器
            ServiceDescriptionImporter sdi = new ServiceDescriptionImporter();
            sdi.AddServiceDescription(sd, "", "");
            CodeNamespace cn = new CodeNamespace(@namespace);
            //生成客户端代理类代码
            CodeCompileUnit ccu = new CodeCompileUnit();
            ccu.Namespaces.Add(cn);
            // Import writes the proxy classes into cn inside ccu, which is what gets compiled.
            sdi.Import(cn, ccu);
            CSharpCodeProvider csCompiler = new CSharpCodeProvider();

            //设定编译器的参数
            CompilerParameters cplist = new CompilerParameters();
            cplist.GenerateExecutable = false;
            cplist.GenerateInMemory = true;
            #endregion
            // A non-empty dllname writes the proxy to /bin/Dynamic_<dllname>.dll instead of
            // keeping it in memory.
            if (!string.IsNullOrEmpty(dllname))
            {
                //  1：使用内存方式把IL编译成程序集
                //2：加载并执行

                string mapPath = IOUtls.GetMapPath(DllFolder);
                cplist.GenerateInMemory = false;
                cplist.OutputAssembly = mapPath + CompileDllPrefix + dllname + ".dll";//在目录下生成程序集动态链接库
            }
            
            #region 引用DLL

            // The proxy is compiled against these four framework assemblies only.
            cplist.ReferencedAssemblies.Add("System.dll");
            cplist.ReferencedAssemblies.Add("System.Xml.dll");
            cplist.ReferencedAssemblies.Add("System.Web.Services.dll");
            cplist.ReferencedAssemblies.Add("System.Data.dll");

            #endregion
            //编译代理类
            CompilerResults cr = csCompiler.CompileAssemblyFromDom(cplist, ccu);
            // Errors are reported the same way as in Compile.
            if (cr.Errors.HasErrors)
            {
                StringBuilder errors = new StringBuilder();
                foreach (CompilerError err in cr.Errors)
                {
                    errors.Append(err.ToString());
                    errors.Append(Environment.NewLine);
                }
                throw new Exception(errors.ToString());
            }
            #region 生成程序集
            return cr.CompiledAssembly;
            #endregion
        }

        #endregion

        #region Web Service

        /// <summary>
        /// 动态调用web service
        /// </summary>
        /// <param name="url">WSDL服务地址</param>
        /// <param name="classname">类名</param>
        /// <param name="methodname">方法名</param>
        /// <param name="args">参数值</param>
        /// <returns></returns>
        public static object InvokeWebService(string url, string classname, string methodname, object[] args, System.Net.CookieContainer container)
        {
            // Example: a hash of -5 becomes 1000005, giving namespace
            // EnterpriseServerBase.WebService.DynamicWebCalling_1000005 and DLL
            // WebService_1000005; non-negative hashes are used as they are.
            int hashCode = url.GetHashCode();
            if (StringToHashCode.ContainsKey(url))
                hashCode = (int)StringToHashCode[url];
            if (hashCode < 0)
                hashCode = -hashCode + 1000000;
            string @namespace = "EnterpriseServerBase.WebService.DynamicWebCalling_" + hashCode;
            string dllname = "WebService_" + hashCode;
            // Without a class name, it is taken from the URL's file name.
            if (string.IsNullOrEmpty(classname))
            {
                classname = GetWsClassName(url);
            }
            string fullClassName = @namespace + "." + classname;
            // The cache key uses the class name known before compiling; after a miss, the type is
            // stored under this same key even if the WSDL names the service differently, so later
            // calls hit the cache.
            Type type = GetTypeCache(fullClassName);
            //以当前目录的WebService DLL文件为基础下，key  要是 WebService 开始
            if (type == null)
            {
                //缓存中没有类型，通过动态代码生成
                // A DLL written before whose class goes by the WSDL's name is not written again: the
                // proxy is compiled in memory.
                Assembly asm = CompileWebService(@namespace, url, ref classname, File.Exists(IOUtls.GetMapPath(DllFolder+ CompileDllPrefix + dllname+ ".dll")) ? string.Empty : dllname);
                if (asm != null)
                {
                    // The class is the service named in the WSDL; the lookup ignores case, and it
                    // throws instead of returning null when the class is missing.
                    type = asm.GetType(@namespace + "." + classname, true, true);
                    SetCacheType(fullClassName, type);
                }
            }
            if (type != null)
            {
                object obj = Activator.CreateInstance(type);
                // Setting cookies needs a CookieContainer property, which proxies generated from
                // WSDL get from SoapHttpClientProtocol.
                if (container!=null)
                {
                    //获取CookieContainer属性
                    PropertyInfo cookieContainerPI = type.GetProperty("CookieContainer");
                    //设置CookieContainer属性的值
                    cookieContainerPI.SetValue(obj, container, null);
                }
               
                //加载方法
                MethodInfo mi = type.GetMethod(methodname);
                //执行方法
                return mi.Invoke(obj, args);
            }
            return null;
        }
        #endregion

    }
    #endregion


}
