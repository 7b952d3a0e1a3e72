/*
 * Downloads a site update package from an update server, applies it over the running web site and
 * can roll it back. A constructor asks the server's GetNextVersion web method for pending versions
 * and parses them into NextVersion. The caller picks one with SetCurUpdata and calls Update, which
 * resolves the physical folders, downloads and extracts the package, then moves each file it will
 * overwrite into a timestamped backup folder. Each file is recorded in UpdateFiles; Update then
 * copies the new files in and logs the result to tbUpdateRecord. Reduction replays UpdateFiles in
 * reverse. Static helpers schedule automatic updates, run start-up housekeeping and encrypt text
 * with AES.
 */
using System;
using System.Web;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Data;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using IXTEZO.Utls;
using IXTEZO.Updata;
using Ionic.Zip;
using BlueCrystal.Data;
using NVEngine;
using NVEngine.Tools;
using NVEngine.Updata;
using System.Security.Cryptography;
namespace IXTEZO.Updata
{
    /// <summary>
    /// Every stage has a virtual hook that also asks the optional automaticUpdata instance when it
    /// is set. If any hook returns false the stage stops and reports false, and the driver (see
    /// AutomaticUpdataFn) then rolls back.
    /// </summary>
    public class AutomaticUpdata : IAutomaticUpdata
    {
        /// <summary>
        /// SQL text templates filled with string.Format: {0} is the table, {1} the column and {2}
        /// the type, and in AddColumnTemp {3} is the default value.
        /// </summary>
        const string ModifyColumnTemp = "alter table {0} alter Column {1} {2};\r\n";
        const string AddColumnTemp = "alter table {0} add {1} {2} default {3};\r\n";
        const string UpdataTemp = "update {0} set {1}={2} where {1} is null;\r\n";
        const string UPDATA_TIME_KEY = "EntitieLastUpdataTime";
        #region 实体类加密密钥
        /// <summary>
        /// Encrypt_AES uses the UTF-8 bytes of this string directly as the AES key, so its byte
        /// length must be 16, 24 or 32 for the key assignment to be accepted.
        /// </summary>
        private static readonly string strAesKey = "YOUR_32_BYTE_AES_KEY_PLACEHOLDER";
        #endregion
        #region 全局
        /// <summary>
        /// Captured in AutomaticUpdata_ from the current request; Update, Backup and UpdateAfter
        /// all call Server.MapPath or Session through it, so they need an instance built during a
        /// request.
        /// </summary>
        protected HttpContext Context;
        /// <summary>
        /// The version being applied, set through SetCurUpdata. Update, Backup, UpdateAfter and
        /// ReductionBefore all dereference it, so it must be set before Update or Reduction is
        /// called.
        /// </summary>
        UpdataEntity CurUpdata;
        /// <summary>
        /// Set only when the web service is queried, and used solely to stamp the backup folder
        /// name with the hour.
        /// </summary>
        DateTime Now;
        IAutomaticUpdata automaticUpdata;
        #endregion

        #region 实体类
        /// <summary>
        /// One pending version parsed from a "||"-separated server record. File is appended to Site
        /// to form the download URL, and Version has the site prefix already removed.
        /// </summary>
        public class UpdataEntity
        {
            public string Version { get; set; }
            public string ShortDesc { get; set; }
            public string File { get; set; }
            public string UpdataCode { get; set; }
        }
        #endregion

        #region 参数
        /// <summary>
        /// True only when the string constructor is given a version rather than a URL. UpdateAfter
        /// then records a fixed date and the default user, and leaves CurVersion in web.config
        /// untouched.
        /// </summary>
        bool _IsAutoUpdate = false;
        public bool IsAutoUpdate { get { return _IsAutoUpdate; } }
        public void SetCurUpdata(UpdataEntity CurUpdata)
        {
            this.CurUpdata = CurUpdata;
        }
        /// <summary>
        /// Replaces the list reference, so later reads of NextVersion see the caller's list, not a
        /// copy.
        /// </summary>
        public void SetNextVersions(List<UpdataEntity> NextVersion)
        {
            _NextVersion = NextVersion;
        }
        public void SetVersion(string Version)
        {
            _Version = Version;
        }
        /// <summary>
        /// 传入更新文件，值为"||"分隔的文件信息
        /// </summary>
        public void SetUpdateFiles(Dictionary<string, string> UpdateFiles)
        {
            foreach (var file in UpdateFiles)
            {
                // Each value becomes the four-field array that the copy and rollback loops index
                // ([1] package file, [2] target, [3] backup). A key that is already present is
                // overwritten rather than rejected.
                this.UpdateFiles[file.Key] = StringUtls.Split(file.Value, "||");
            }
        }
        /// <summary>
        /// 获取更新类型前缀
        /// </summary>
        /// <returns></returns>
        public string GetPrefix()
        {
            // A configured UpdatePrefix wins. Otherwise the site type picks the prefix, and any
            // other site type leaves the unset config value as the result, so no prefix is
            // applied.
            string UpdatePrefix = NewTools.GetAppWebConfig("UpdatePrefix", false);
            if (string.IsNullOrEmpty(UpdatePrefix))
            {
                switch (IXTEZO.Admin.Tools.AdminTools.SiteTypeEnum)
                {
                    case Admin.Tools.SiteType.English:
                        UpdatePrefix = "e_";
                        break;
                    case Admin.Tools.SiteType.ChineseTrade:
                        UpdatePrefix = "cn_hatch_";
                        break;
                    case Admin.Tools.SiteType.EnglishTrade:
                        UpdatePrefix = "en_hatch_";
                        break;
                }
            }
            return UpdatePrefix;
        }
        /// <summary>
        /// Update server root with any trailing slash removed, so paths such as "/WebService.asmx"
        /// and CurUpdata.File can be appended directly.
        /// </summary>
        string Site = string.Empty;
        /// <summary>
        /// Key is the package file's path relative to the site root. The value holds [0] the path
        /// below the version folder, [1] the package file relative to the site root, [2] the target
        /// relative to the site root and [3] the backup relative to the site root, or "" when no
        /// original existed.
        /// </summary>
        Dictionary<string, string[]> UpdateFiles = new Dictionary<string, string[]>();
        /// <summary>
        /// Virtual folder that holds downloaded packages; each version is extracted to a subfolder
        /// named after it with dots turned into underscores.
        /// </summary>
        string UpdataFile = "/Updata/";
        /// <summary>
        /// Becomes "/Backup/" plus the version with underscores plus "_yyyyMMddHH" once the server
        /// is queried, so two runs of the same version within one hour share a folder.
        /// </summary>
        string CurBackup = "/Backup/";
        /// <summary>
        /// Physical site root from MapPath("~/") once Update runs; every relative path in
        /// UpdateFiles is joined to it by plain concatenation.
        /// </summary>
        string LocDirectory = "/";
        /// <summary>
        /// Physical backup folder with exactly one trailing backslash, set in Backup and deleted by
        /// Reduction after a rollback.
        /// </summary>
        string LocCurBackup = string.Empty;
        string LocUpdataDirectory = string.Empty;
        /// <summary>
        /// Physical extraction folder, for example "...\Updata\2_1" for version "2.1", with no
        /// trailing separator.
        /// </summary>
        string LocVersionDirectory = string.Empty;
        string VirtualVersionDirectory = string.Empty;
        /// <summary>
        /// Package path on disk: the version folder path with WebClient.GetExt of the remote file
        /// name appended.
        /// </summary>
        string zipSaveFile = string.Empty;

        /// <summary>
        /// Reads the current version through the Version property, so the comparison against
        /// web.config runs here, not when the property is first shown on a page.
        /// </summary>
        public void AutomaticUpdata_(string curversion, bool invokeWebService)
        {
            Context = HttpContext.Current;
            _Version = curversion;
            Site = NewTools.GetNotNullOrEmpty(NewTools.GetAppWebConfig("UpdateSite", false), "http://update.vendor.example:88").TrimEnd('/');
            string prefix = GetPrefix();
            if (invokeWebService)
            {
                // The server receives "host,port,CurVersion" plus the prefixed version, for
                // example "cn_hatch_2.0" when the prefix is "cn_hatch_".
                string sp = Context.Request.Url.Host.ToLower() + "," + Context.Request.Url.Port + "," + NewTools.GetAppWebConfig("CurVersion", false);
                string ret = CompileTools.InvokeWebService(Site + "/WebService.asmx", null, "GetNextVersion", new object[] { sp, prefix + Version }, null) as string;
                if (!string.IsNullOrEmpty(ret))
                {
                    // Records are separated by "#$#" and fields by "||". A record needs at least
                    // five fields, and field 0 is ignored.
                    string[] versions = StringUtls.Split(ret, "#$#");
                    string[] version = null;
                    UpdataEntity update;
                    foreach (var v in versions)
                    {
                        if (!string.IsNullOrEmpty(v))
                        {
                            version = StringUtls.Split(v, "||");
                            // For example "x||/pkg/a.zip||desc||cn_hatch_2.1||code" with prefix
                            // "cn_hatch_" yields File "/pkg/a.zip", ShortDesc "desc", Version
                            // "2.1" and UpdataCode "code"; shorter records are skipped.
                            if (version != null && version.Length > 4)
                            {
                                update = new UpdataEntity();
                                update.File = version[1];
                                update.ShortDesc = version[2];
                                update.Version = version[3];
                                //存的时候会带上前缀
                                if (!string.IsNullOrEmpty(prefix))
                                {
                                    // Replace removes every occurrence of the prefix in the
                                    // version string, not only a leading one.
                                    update.Version = update.Version.Replace(prefix, "");
                                }
                                update.UpdataCode = version[4];
                                NextVersion.Add(update);
                            }
                        }
                    }
                }
                Now = DateTime.Now;
                // For Version "2.0" this gives "/Backup/2_0_" followed by the current hour stamp;
                // without the web service call the name stays "/Backup/".
                CurBackup = CurBackup + Version.Replace(".", "_") + Now.ToString("_yyyyMMddHH");
            }
        }
        /// <summary>
        /// Matches a "\manager\" segment in a physical path regardless of case, so paths under that
        /// folder can be redirected to the folder named in overridemanagerpath.
        /// </summary>
        Regex MANAGER = new Regex(@"\\manager\\", RegexOptions.IgnoreCase);
        /// <summary>
        /// Field initializer, so the config value is read once per instance, lowercased and wrapped
        /// in backslashes to replace the matched segment.
        /// </summary>
        string overridemanagerpath = @"\" + NewTools.GetAppWebConfig("overridemanagerpath").ToLower() + @"\";
        /// <summary>
        /// A value that does not start with "http" is taken as the version to update from, such as
        /// "av1.0" from AutomaticUpdataFn. The server is queried and the instance is marked as an
        /// automatic update.
        /// </summary>
        public AutomaticUpdata(string curversion)//需要自动更新到指定版本
        {
            if (!curversion.StartsWith("http"))
            {
                // Runs before _IsAutoUpdate is set, so the Version getter sees the raw value;
                // values starting with 'a' skip the comparison against web.config.
                AutomaticUpdata_(curversion, true);
                _IsAutoUpdate = true;
                return;
            }
            var table = DbSession.Default.FromSql("select top 1 * from tbUpdateRecord order by UpdateTime desc").ToDataTable();
            if (table != null && table.Rows.Count > 0)
            {
                curversion = table.Rows[0]["UpdateVersion"].ToString();
            }
            // Turns a null _Version into empty so the Contains call cannot throw; an empty value
            // later makes the Version getter fall back to CurVersion from web.config.
            _Version = _Version == null ? string.Empty : _Version;
            // A value containing "av" marks an automatic-update version, which is dropped here
            // unless this instance is an automatic update.
            if (_Version.Contains("av") && !_IsAutoUpdate)
            {
                _Version = string.Empty;
            }
            AutomaticUpdata_(_Version, true);
        }
        /// <summary>
        /// Same as passing true: the update server is queried for pending versions.
        /// </summary>
        public AutomaticUpdata()
            : this(true)
        {

        }
        /// <summary>
        /// With false the server is not contacted and the backup folder keeps its default name, so
        /// NextVersion stays empty unless SetNextVersions fills it.
        /// </summary>
        public AutomaticUpdata(bool invokeWebService)
        {
            var table = DbSession.Default.FromSql("select top 1 * from tbUpdateRecord order by UpdateTime desc").ToDataTable();
            if (table != null && table.Rows.Count > 0)
            {
                table.Rows[0]["UpdateVersion"].ToString();
            }
            _Version = _Version == null ? string.Empty : _Version;
            if (_Version.Contains("av") && !_IsAutoUpdate)
            {
                _Version = string.Empty;
            }
            AutomaticUpdata_(_Version, invokeWebService);
        }
        /// <summary>
        /// True when at least one pending version was parsed or supplied.
        /// </summary>
        public bool CheckVersion()
        {
            return NextVersion.Count > 0;
        }
        public string ReadHttpFile(string url)
        {
            NVEngine.Tools.WebClient client = new NVEngine.Tools.WebClient();
            return client.OpenRead(url);
        }
        string _Version;
        /// <summary>
        /// Falls back to CurVersion from web.config, or "1.9" when that is empty. A numeric version
        /// lower than the configured one is raised to it, so "1.5" against a configured "1.9"
        /// returns "1.9". isComparison stops this check from repeating, but versions starting with
        /// 'a' never set it and are returned as stored.
        /// </summary>
        public string Version
        {
            get
            {
                if (string.IsNullOrEmpty(_Version))
                {
                    _Version = NewTools.GetNotNullOrEmpty(NewTools.GetAppWebConfig("CurVersion"), "1.9");
                }
                if (!isComparison)
                {
                    if (!_Version[0].Equals('a'))
                    {
                        float ver = ComUtls.ParseFloat(_Version, 0);
                        float curver = ComUtls.ParseFloat(NewTools.GetAppWebConfig("CurVersion"), 0);
                        if (ver > 0 && curver > 0 && ver < curver)//如果当前指定的版本低于当前版本，则以当前（web）版本为准
                        {
                            _Version = NewTools.GetAppWebConfig("CurVersion");
                        }
                        //避免重复比较
                        isComparison = true;
                    }
                }
                return _Version;
            }
        }
        List<UpdataEntity> _NextVersion;
        /// <summary>
        /// Created on first read, so callers never get null.
        /// </summary>
        public List<UpdataEntity> NextVersion
        {
            get
            {
                if (_NextVersion == null)
                {
                    _NextVersion = new List<UpdataEntity>();
                }
                return _NextVersion;
            }
        }
        bool isComparison = false;
        #endregion
        /// <summary>
        /// 通知之前
        /// </summary>
        /// <returns></returns>
        public virtual bool UpdateBefore()
        {
            // LocUpdataDirectory and LocVersionDirectory are set by Update, so calling this method
            // directly works with empty paths. The hook is consulted both here and again at the
            // end.
            if (CurUpdata == null || string.IsNullOrEmpty(CurUpdata.File) || (automaticUpdata != null && !automaticUpdata.UpdateBefore())) return false;
            zipSaveFile = LocVersionDirectory + NVEngine.Tools.WebClient.GetExt(CurUpdata.File);
            NVEngine.Tools.WebClient client = new NVEngine.Tools.WebClient();
            client.Encoding = Encoding.UTF8;
            if (!Directory.Exists(LocUpdataDirectory))
            {
                Directory.CreateDirectory(LocUpdataDirectory);
            }
            // Leftovers of a failed run are reused: an extracted folder or a downloaded zip
            // suppresses the download.
            if (!Directory.Exists(LocVersionDirectory)//如果目录存在，则可能是更新失败，已经解压好补丁文件，直接使用文件本身
                && !File.Exists(zipSaveFile))//如果文件存在，则可能是解压失败，直接使用文件本身
            {
                // Switches the client encoding just for the download; the UTF-8 set above is not
                // used for anything else here.
                client.Encoding = Encoding.Default;
                client.DownloadFile(Site + CurUpdata.File, zipSaveFile);
            }
            //解压第一次
            if (!Directory.Exists(LocVersionDirectory) //如果更新包已经解压好了，这里就不用再解压了
                && File.Exists(zipSaveFile))//要用unicode或gb2312才能解压正确的
            {
                // Entry names are decoded with the system default code page, so names written in a
                // local code page keep their characters.
                ReadOptions ro = new ReadOptions();
                ro.Encoding = Encoding.Default;
                try
                {
                    Directory.CreateDirectory(LocVersionDirectory);
                    using (ZipFile zip = ZipFile.Read(zipSaveFile,ro))
                    {
                        foreach (ZipEntry entry in zip)
                        {
                            // Each entry's resolved path must lie under the version folder; a
                            // single entry outside it throws and, through the catch below,
                            // discards the whole extraction.
                            if (!IsInsideDirectory(LocVersionDirectory, entry.FileName))
                            {
                                throw new Exception("压缩包条目路径无效：" + entry.FileName);
                            }
                            entry.Extract(LocVersionDirectory);
                        }
                    }
                    // The zip is deleted only after every entry has been extracted.
                    File.Delete(zipSaveFile);
                }
                catch (Exception e)
                {
                    // The partial folder is removed so the next run sees no folder and extracts
                    // again from the zip.
                    Directory.Delete(LocVersionDirectory, true);
                    throw new Exception("解压失败，请手动将Update目录下" + Path.GetFileName(zipSaveFile) + "压缩包里面的文件解压到/Update/" + Version + "/文件夹下<br />" + "错误详细：" + e.Message);
                }
            }
            if (automaticUpdata != null && !automaticUpdata.UpdateBefore()) return false;
            return true;
        }
        /// <summary>
        /// 通知
        /// </summary>
        /// <returns></returns>
        public virtual bool Update()
        {
            // These paths must be set before UpdateBefore and Backup, which both read them. For
            // version "2.1" the physical folder becomes the mapped "/Updata/" folder plus "2_1".
            LocUpdataDirectory = Context.Server.MapPath(UpdataFile);
            LocVersionDirectory = LocUpdataDirectory + CurUpdata.Version.Replace(".", "_");
            VirtualVersionDirectory = UpdataFile + CurUpdata.Version.Replace(".", "_");
            // For example "/Updata/2_1" becomes "updata\2_1\".
            VirtualVersionDirectory = VirtualVersionDirectory.Trim('/').Replace("/", "\\").ToLower()+"\\";
            LocDirectory = Context.Server.MapPath("~/");
            // Fixed order: download and extract, back up (which also fills UpdateFiles), copy,
            // hook, then record. A false at any step returns false without undoing earlier steps,
            // so the caller must run Reduction.
            if (!UpdateBefore()) return false;
            if (!Backup()) { return false; }//备份是备份当前要覆盖的文件
            try
            {
                string[] update;
                string srcPath, desPath;
                int index;
                string file;
                //这里在新的目录生成一个单独的文件，需要从更新目录覆盖替换
                foreach (var file_ in UpdateFiles)
                {
                    update = file_.Value;
                    // The source is the extracted package file ([1]); entries whose package file
                    // has gone are skipped silently.
                    srcPath = LocDirectory + update[1];
                    if (File.Exists(srcPath))
                    {
                        desPath = LocDirectory + update[2];
                        // Targets under a "\manager\" segment are redirected to the renamed
                        // folder, the same way Backup moved the originals.
                        desPath = MANAGER.Replace(desPath, overridemanagerpath);
                        index = desPath.LastIndexOf(Path.DirectorySeparatorChar);
                        // Creates the missing parent folder for files the package adds in new
                        // locations.
                        if (index > 0)
                        {
                            file = desPath.Substring(0, index);
                            if (!Directory.Exists(file))
                            {
                                Directory.CreateDirectory(file);
                            }
                        }
                        // Overwrite is allowed, although Backup has usually already moved the
                        // original away.
                        File.Copy(srcPath, desPath, true);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("更新时，复制失败：" + e.Message);
            }
            if (automaticUpdata != null && !automaticUpdata.Update()) return false;
            if (!UpdateAfter()) { return false; }
            return true;
        }
        /// <summary>
        /// 通知之后
        /// </summary>
        /// <returns></returns>
        public virtual bool UpdateAfter()
        {
            // The hook runs first, so a refusal leaves no record and does not change CurVersion.
            if (automaticUpdata != null && !automaticUpdata.UpdateAfter()) return false;
            //记录修改记录
            SerializableDictionary<string, string[]> updateFiles = new SerializableDictionary<string, string[]>();
            // UpdateFiles is copied into a serializable dictionary so the whole file map,
            // including backup paths, can be stored as XML with the record.
            foreach (var file_ in UpdateFiles)
            {
                updateFiles.Add(file_.Key, file_.Value);
            }
            string xml = string.Empty;
            int index = 0;
            try
            {
                using (StringWriter StrWriter = new StringWriter())
                {
                    XmlSerializer formatter = new XmlSerializer(typeof(SerializableDictionary<string, string[]>));
                    formatter.Serialize(StrWriter, updateFiles);
                    xml = StrWriter.ToString();
                }
                string date = "getdate()", UpdateFromName = "网站启动第一个访问的人";
                // Automatic updates store the literal date '1990-01-01' and the default user name;
                // manual updates use getdate() and the logged-in admin name, or the guest label
                // when there is none.
                if (IsAutoUpdate)
                {
                    date = "'1990-01-01'";
                }
                else
                {
                    UpdateFromName = Context.Session["__oran__admin_username"] as string;
                    if (string.IsNullOrEmpty(UpdateFromName)) { UpdateFromName = "游客"; }
                }
                //xml字段类型检测
                string xml_data_type = DbSession.Default.FromSql("select DATA_TYPE from information_schema.columns where TABLE_NAME='tbUpdateRecord' and COLUMN_NAME='Xml'").ToScalar<string>();
                string sql_alter_xml = "";
                if (xml_data_type == null)
                {
                    sql_alter_xml = "alter table tbUpdateRecord add Xml text\r\nupdate tbUpdateRecord set Xml='' where Xml is null";
                }
                else if (xml_data_type.Equals("varchar"))
                {
                    sql_alter_xml = "alter table tbUpdateRecord alter Column Xml text";
                }
                if (!string.IsNullOrEmpty(sql_alter_xml))
                {
                    string sqlLogPath = IOUtls.GetMapPath("~/updata.sql");
                    // The statements are split by line and run one at a time. Each is logged to
                    // ~/updata.sql before and after running, so a failure leaves a start marker
                    // with no success line.
                    string[] statements = ComUtls.SplitByEnter(sql_alter_xml);
                    if (statements != null)
                    {
                        foreach (var statement in statements)
                        {
                            sql_alter_xml = statement.Trim();
                            if (!string.IsNullOrEmpty(sql_alter_xml))
                            {
                                using (StreamWriter sw = new StreamWriter(sqlLogPath, true, Encoding.UTF8))
                                {
                                    sw.Write("执行SQL:------------\r\n" + sql_alter_xml);
                                }
                                DbSession.Default.FromSql(sql_alter_xml).Execute();
                                using (StreamWriter sw = new StreamWriter(sqlLogPath, true, Encoding.UTF8))
                                {
                                    sw.Write("执行SQL成功-------------\r\n");
                                }
                            }
                        }
                    }
                }
                // Text values have single quotes doubled by EscapeSql. The XML is also stripped of
                // semicolons, and the date is inserted unquoted because it is either getdate() or
                // an already quoted literal.
                index = DbSession.Default.FromSql(String.Format("INSERT INTO [tbUpdateRecord] (UserName,CurVersion,UpdateVersion,Server,XML,UpdateTime) VALUES ('{0}','{1}','{2}' ,'{3}','{4}',{5})"
                    , EscapeSql(UpdateFromName), EscapeSql(Version), EscapeSql(CurUpdata.Version), EscapeSql(Site), xml.Replace("'", "''").Replace(";", ""), date)).Execute();
                //防止回滚不生效
                if (!IsAutoUpdate)
                {
                    // Only manual updates write the new version to web.config; automatic runs keep
                    // their own state in the automaticupdata key instead.
                    NewTools.SetAppWebConfig("CurVersion", CurUpdata.Version);
                }
            }
            catch (Exception e)
            {
                // The error is both logged and rethrown with the XML attached, so the caller sees
                // which file map failed to store.
                Log.Error("XmlSerializer序列化或者插入tbUpdateRecord失败：" + e.Message + "\r\n<br />" + xml);
                throw new Exception("XmlSerializer序列化或者插入tbUpdateRecord失败：" + e.Message + "\r\n<br />" + xml);
            }
            // The row count returned by Execute must be at least one, or the update counts as
            // failed.
            if (index < 1)
            {
                return false;
            }
            try
            {
                // Clean-up failures are ignored because the update itself has already been
                // recorded.
                File.Delete(zipSaveFile);
            }
            catch { }
            try
            {
                Directory.Delete(LocVersionDirectory, true);
            }
            catch { }
            string webconfig = Context.Server.MapPath("~/web.config");
            // Loading and saving web.config unchanged rewrites the file, which ASP.NET treats as a
            // configuration change and restarts the application so the new files are loaded.
            XmlDocument document = new XmlDocument();
            document.Load(webconfig);
            document.Save(webconfig);
            return true;
        }
        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal, for example "a'b" becomes
        /// "a''b"; null becomes empty.
        /// </summary>
        static string EscapeSql(string value)
        {
            return value == null ? string.Empty : value.Replace("'", "''");
        }
        private static bool IsInsideDirectory(string baseDirectory, string entryName)
        {
            // The base path gets exactly one trailing separator, so "...\2_10\x" does not pass as
            // inside "...\2_1".
            string basePath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Path.Combine returns a rooted entry name unchanged, and GetFullPath resolves ".."
            // segments. For example base "C:\s\Updata\2_1" with "..\x.txt" gives
            // "C:\s\Updata\x.txt", which fails the prefix test.
            string target = Path.GetFullPath(Path.Combine(basePath, entryName ?? string.Empty));
            return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// 备份之前
        /// </summary>
        /// <returns></returns>
        public virtual bool BackupBefore()
        {
            // Only asks the hook; Backup itself starts with BackupBackup instead.
            if (automaticUpdata != null && !automaticUpdata.BackupBefore()) return false;
            return true;
        }
        /// <summary>
        /// 重命名法
        /// </summary>
        /// <returns></returns>
        public bool Backup()
        {
            // Each non-empty line of /noupdate.html is mapped to a lowercase physical path; files
            // matching one are neither backed up nor recorded, so the copy step never touches
            // them.
            if (!BackupBackup()) { return false; }
            //不进行备份的目录
            string path = Context.Server.MapPath("/noupdate.html");
            List<string> noupdate = new List<string>();
            if (File.Exists(path))
            {
                string x = IOUtls.ReadFile(path, Encoding.UTF8);
                if (!string.IsNullOrEmpty(x))
                {
                    string[] xs = ComUtls.SplitByEnter(x);
                    if (xs != null)
                    {
                        foreach (var y in xs)
                        {
                            if (!string.IsNullOrEmpty(y))
                            {
                                noupdate.Add(Context.Server.MapPath(y.Trim()).ToLower());
                            }
                        }
                    }
                }
            }
            // With no extracted folder nothing is recorded, UpdateFiles stays empty and Backup
            // returns false.
            if (Directory.Exists(LocVersionDirectory))
            {
                string[] files = Directory.GetFiles(LocVersionDirectory,"*",SearchOption.AllDirectories);
                try
                {
                    if (files.Length > 0)
                    {
                        // The offset is found once in the first file's path and reused for every
                        // file, since all of them share the same version folder prefix.
                        string version = Path.DirectorySeparatorChar + CurUpdata.Version.Replace(".", "_") + Path.DirectorySeparatorChar;
                        int index = files[0].LastIndexOf(version);
                        LocCurBackup = Context.Server.MapPath(CurBackup).Trim('\\') + "\\";
                        if (!Directory.Exists(LocCurBackup))
                        {
                            Directory.CreateDirectory(LocCurBackup);
                        }
                        // If the "\2_1\" segment is not found, no file is recorded and the method
                        // returns false further down.
                        if (index > 0)
                        {
                            index += version.Length;
                            string cursor, srcPath, desPath;
                            bool allowbackup; string normalizedcursor;
                            foreach (var file in files)
                            {
                                // For example "C:\s\Updata\2_1\bin\a.dll" gives cursor "bin\a.dll"
                                // and srcPath "C:\s\bin\a.dll".
                                cursor = file.Substring(index);
                                srcPath = LocDirectory + cursor;
                                if (noupdate.Count > 0)
                                {
                                    allowbackup = true;
                                    normalizedcursor = cursor.ToLower();
                                    foreach (var u in noupdate)
                                    {
                                        // This is a suffix match on the lowercase relative path:
                                        // an excluded entry "C:\s\bin\a.dll" ends with "bin\a.dll"
                                        // and skips that file.
                                        if (u.EndsWith(normalizedcursor))
                                        {
                                            allowbackup = false;
                                            break;
                                        }
                                    }
                                    if (!allowbackup)
                                    {
                                        continue;
                                    }
                                }
                                string updatePath = NewTools.Replace_(file, LocDirectory, "");
                                //旧文件可能不是只替换一次，所以更新类型设置为文件，使用原名称去替换，而不是旧名称去替换新文件，这样会使同一个文件无法多次更新
                                string[] update = new string[] { cursor, updatePath, NewTools.Replace_(srcPath, LocDirectory, ""), "" };
                                //可能旧文件不存在,就不需要备份
                                desPath = MANAGER.Replace(srcPath, overridemanagerpath);
                                if (File.Exists(desPath))
                                {
                                    // Backups keep their relative path below the backup folder and
                                    // gain ".bak", for example "<backup>\bin\a.dll.bak".
                                    var newpath = LocCurBackup + cursor + ".bak";
                                    int ind = newpath.LastIndexOf(Path.DirectorySeparatorChar);
                                    if (ind > 0)
                                    {
                                        var dir = newpath.Substring(0, ind + 1);
                                        if (!Directory.Exists(dir))
                                        {
                                            Directory.CreateDirectory(dir);
                                        }
                                    }
                                    if (File.Exists(newpath))
                                    {
                                        // A backup from an earlier run in the same hour folder is
                                        // replaced, because File.Move does not overwrite.
                                        File.Delete(newpath);
                                    }
                                    // Moving rather than copying means the original is absent from
                                    // the site until the copy step puts the new file in place.
                                    File.Move(desPath, newpath);
                                    update[3] = NewTools.Replace_(newpath, LocDirectory, "");
                                }
                                // Add throws on a key already present, for example when Backup
                                // runs twice on one instance; the exception is rethrown as a
                                // rename failure.
                                UpdateFiles.Add(updatePath, update);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("备份时，重命名失败：" + e.Message);
                }
            }
            // An empty map means nothing was extracted or matched, and Update stops before
            // copying.
            if (UpdateFiles.Count == 0)
            {
                return false;
            }
            if (!BackupAfter()) { return false; }
            return true;
        }
        /// <summary>
        /// 备份之后
        /// </summary>
        /// <returns></returns>
        public virtual bool BackupAfter()
        {
            // Called only after every file has been moved and recorded.
            if (automaticUpdata != null && !automaticUpdata.BackupAfter()) return false;
            return true;
        }
        /// <summary>
        /// 备份备份
        /// </summary>
        /// <returns></returns>
        public virtual bool BackupBackup()
        {
            // Delegates to the hook's BackupBefore; this is the check Backup runs at its start.
            if (automaticUpdata != null && !automaticUpdata.BackupBefore()) return false;
            return true;
        }
        /// <summary>
        /// 回滚之前
        /// </summary>
        /// <returns></returns>
        public virtual bool ReductionBefore()
        {
            //删除新的更新记录
            DbSession.Default.FromSql("delete tbUpdateRecord where UpdateVersion='" + EscapeSql(CurUpdata.Version) + "'").Execute();
            //绑定自动回滚
            if (automaticUpdata != null && !automaticUpdata.ReductionBefore()) return false;
            return true;
        }
        /// <summary>
        /// 回滚
        /// </summary>
        /// <returns></returns>
        public bool Reduction()
        {
            // ReductionBefore deletes every tbUpdateRecord row for CurUpdata.Version before any
            // file is restored, so a failed restore still leaves the record removed.
            if (!ReductionBefore()) return false;
            try
            {
                string[] update;
                string srcPath, desPath, delPath;
                foreach (var file in UpdateFiles)
                {
                    update = file.Value;
                    // A non-empty [3] means an original was backed up: the new file at [2] is
                    // deleted and the backup is moved back. If the backup file is gone, nothing is
                    // done for that entry.
                    srcPath = update[3];
                    if (!string.IsNullOrEmpty(srcPath))
                    {
                        srcPath = LocDirectory + srcPath;
                        desPath = LocDirectory + update[2];
                        if (File.Exists(srcPath))
                        {
                            desPath = MANAGER.Replace(desPath, overridemanagerpath);
                            if (File.Exists(desPath))
                            {
                                File.Delete(desPath);
                            }
                            File.Move(srcPath, desPath);
                        }
                    }
                    else
                    {
                        // An empty [3] means the update added this file, so rolling back deletes
                        // it, including under the redirected manager folder.
                        delPath = MANAGER.Replace(LocDirectory + update[2], overridemanagerpath);
                        if (File.Exists(delPath))
                        {
                            File.Delete(delPath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("回滚时，复制失败：" + e.Message);
            }
            //绑定自动回滚
            if (automaticUpdata != null && !automaticUpdata.Reduction()) return false;
            if (!ReductionAfter()) { return false; }
            // Restores CurVersion to the version this instance started from, as returned by the
            // Version property.
            NewTools.SetAppWebConfig("CurVersion", Version);
            try
            {
                File.Delete(zipSaveFile);
            }
            catch { }
            try
            {
                Directory.Delete(LocVersionDirectory, true);
            }
            catch { }
            try
            {
                File.Delete(zipSaveFile);
            }
            catch { }
            // Clean-up of the zip, extraction folder and backup folder ignores failures, since the
            // files are already restored at this point.
            try
            {
                Directory.Delete(LocCurBackup, true);
            }
            catch { }
            return true;
        }
        /// <summary>
        /// 回滚之后
        /// </summary>
        /// <returns></returns>
        public virtual bool ReductionAfter()
        {
            // Runs after all files are restored, just before CurVersion is reset.
            if (automaticUpdata != null && !automaticUpdata.ReductionAfter()) return false;
            return true;
        }
        public static void AutomaticUpdataFn(bool immediately)
        {
            // The web.config value is stored as "version,yyyy.MM.dd_HH:mm:ss" and is written at
            // the end of every run, so it both names the last version and starts the waiting
            // period.
            const string key = "automaticupdata";
            string v = NewTools.GetAppWebConfig(key);
            bool flag = string.IsNullOrEmpty(v);//没有配置，是第一次配置
            string version = "av1.0";//自动更新的默认版本
            DateTime now = DateTime.Now;
            ///表示上次有更新,av20这种情况我不做处理，所以20天之内都不会自动更新
            ///av20这种情况20天之后又开始更新了，并且以后20天之后又都会更新了
            if (!flag)
            {
                string[] versions = v.Split(',');
                if (versions != null && versions.Length == 2)
                {
                    // The underscore is turned back into a space before parsing, and an
                    // unparseable time becomes ten years ago, so the run is due.
                    DateTime last = ComUtls.ParseDateTime(versions[1].Replace("_", " "), DateTime.Now.AddYears(-10));
                    TimeSpan ts = now - last;//如果从上次到现在大于这个时间，则可以执行更新，否则20天之内不执行更新
                    // The waiting period defaults to 20 days and is set to zero when the last
                    // version is still the default "av1.0".
                    double autoday = ComUtls.ParseDouble(NewTools.GetAppWebConfig("AutomaticUpdataDay", false), 20);
                    if (versions[0].Equals(version))//如果最后一次升级是版本av1.0,则不需要等待，时间则为0
                    {
                        autoday = 0;
                    }
                    // For example "2.1,<time 25 days ago>" with the 20-day default is due and
                    // updates from "2.1". A value that does not split into exactly two parts is
                    // never due unless immediately is set.
                    if (ts.TotalDays > autoday)
                    {
                        version = NewTools.GetNotNullOrEmpty(versions[0], version);
                        flag = true;
                    }
                }
            }
            if (immediately)
            {
                flag = true;
            }
            if (flag)
            {
                // The version does not start with "http", so this constructor queries the server
                // and marks the run as automatic.
                var updata = new AutomaticUpdata(version);
                if (updata.NextVersion != null && updata.NextVersion.Count > 0)
                {
                    // Only the first pending version is applied per call; the next one waits for a
                    // later run.
                    updata.SetCurUpdata(updata.NextVersion[0]);
                    bool updated = false;
                    try
                    {
                        updated = updata.Update();
                        Log.Info("updata.Update()");
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                    try
                    {
                        // Rollback runs both when Update returns false and when it throws, because
                        // updated is still false in that case.
                        if (!updated)
                        {
                            updata.Reduction();
                            Log.Info("updata.Reduction()");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                    if (updated)
                    {
                        // On success the stored version advances to the one just applied, so the
                        // next query starts from it.
                        version = updata.NextVersion[0].Version;
                        Log.Info("automaticupdata:" + version);
                    }
                }
                // Written even when nothing was pending or the update failed, which restarts the
                // waiting period.
                NewTools.SetAppWebConfig(key, version + "," + now.ToString("yyyy.MM.dd_HH:mm:ss"));
            }
        }
        /// <summary>
        /// 更新实体类
        /// </summary>
        public static void UpdataEntities()
        {
            // The version fix, the encrypted info file and the robots.txt handling need a request;
            // the database initialisation below runs regardless.
            HttpContext hc = HttpContext.Current;
            if (hc != null)
            {
                // An unparseable or missing CurVersion parses as 0 and is replaced with "1.19".
                float c = ComUtls.ParseFloat(NewTools.GetAppWebConfig("CurVersion"), 0);
                if (c < 1)
                {
                    NewTools.SetAppWebConfig("CurVersion", "1.19");
                }
                //授权微调
                string filename = IOUtls.GetMapPath("~/license.txt");
                string dm = hc.Request.Url.Host.ToLower();
                // The info file is written once: only when it does not exist and the host is
                // neither localhost nor contains ".vendor".
                if (!string.IsNullOrEmpty(dm) && !dm.Contains(".vendor") && !dm.Contains("localhost") && !File.Exists(filename))//判断无初始化授权文件
                {
                    // Matches a dotted IPv4 address whose first octet is 1 to 233; hosts reached
                    // by IP get no file.
                    bool isyj = new Regex(@"((23[0-3]|1\d{2}|[1-9]\d|[1-9])\.)((25[0-5]|2[0-4]\d|1?\d{1,2})\.){2}((25[0-5]|2[0-4]\d|1?\d{1,2}))").IsMatch(dm);
                    if (!isyj)
                    {
                        // The file content is the AES-encrypted, Base64 text from Encrypt_AES, not
                        // the plain lines built below.
                        using (StreamWriter sw = new StreamWriter(filename, false, Encoding.UTF8))
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine("网站域名：" + OConfig.Common.SiteDomain);
                            sb.AppendLine("实际访问域名：" + dm);
                            sb.AppendLine("服务器地址：" + HttpContext.Current.Request.ServerVariables.Get("Local_Addr"));
                            sb.AppendLine("当前版本：" + c.ToString());
                            sb.AppendLine("客户编号：" + NewTools.GetAppWebConfig("CustomerNumber"));
                            sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            sb.AppendLine("Copyright © 2015 - 2018 IXTEZO. All Rights Reserved. 示例网络科技有限公司 版权所有");
                            //加密写入
                            sb.AppendLine("未经本公司书面许可，任何单位及个人不得复制、传播本项目相关代码以及文件");
                            sb.AppendLine("凡侵犯本公司版权等知识产权的，本公司必依法追究其法律责任");
                            sb.AppendLine("受本公司指示，特此郑重法律声明");
                            sw.Write(Encrypt_AES(sb.ToString()));
                        }
                    }
                }
                //根据域名，防止主域名丢失
                try
                {
                    string str = "User-agent: * \r\nDisallow: / ";
                    string robotsFile = IOUtls.GetMapPath("~/robots.txt");
                    string robotsBackup = robotsFile.Replace("robots.txt", "robots.txt.bak");//bak档只能存在版面顶端domain404不允许收录
                    // Robots handling is on until web.config sets OverWriteRobots to "false"; an
                    // exception anywhere in this block is swallowed by the empty catch.
                    bool overwriteRobots = !NewTools.GetAppWebConfig("OverWriteRobots").Equals("false");
                    if (overwriteRobots && File.Exists(robotsFile))
                    {
                        // Local, ".vendor" and all-digits-and-dots hosts get a deny-all
                        // robots.txt. The original is kept as robots.txt.bak, but only once and
                        // only if the file does not already deny the root.
                        if (dm.Contains(".vendor") || dm.Contains("localhost")
                            || new Regex(@"^\d[\d.]+\d$").Match(dm.Trim()).Success)
                        {
                            if (!File.Exists(robotsBackup))
                            {
                                string st = IOUtls.ReadFile(robotsFile).ToLower();
                                if (!st.Contains("disallow: / ") && !st.EndsWith("disallow: /")
                                    && !st.Contains("disallow: /\r\n"))
                                {
                                    File.Copy(robotsFile, robotsBackup, true);
                                    IOUtls.WriteFile(robotsFile, str);
                                }
                            }
                        }
                        else
                        {
                            // On a real domain a deny-all robots.txt is replaced by the backup or
                            // by a default list of blocked folders; then the flag is switched off,
                            // so this runs only on the first such request.
                            string st = IOUtls.ReadFile(robotsFile).ToLower();
                            if (st.Contains("disallow: / ") || st.EndsWith("disallow: /")
                                || st.Contains("disallow: /\r\n"))
                            {
                                if (File.Exists(robotsBackup))
                                {
                                    File.Copy(robotsBackup, robotsFile, true);
                                }
                                else
                                {
                                    IOUtls.WriteFile(robotsFile, "User-agent: *\r\nDisallow: /Manager/\r\nDisallow: /User/\r\nDisallow: /UserControls/\r\nDisallow: /Config/\r\nDisallow: /Css/\r\nDisallow: /JS/\r\nDisallow: /API/\r\nDisallow: /Component/\r\nDisallow: /IXTEZOEditor/\r\nDisallow: /Template/\r\nDisallow: /Skins/\r\nDisallow: /Plug/");
                                }
                            }
                            NewTools.SetAppWebConfig("OverWriteRobots", "false");
                        }
                    }
                }
                catch { }
            }
            // Runs once per provider: DataBaseInit comes first, then the "<provider>_init" flag is
            // set. If saving the flag fails the error is only logged and the initialisation runs
            // again next time.
            string providerName = IXTEZO.Utls.MQuery.GetProviderName();
            if(!string.IsNullOrEmpty(providerName)){
            if (!NewTools.GetAppWebConfig(providerName + "_init").Equals("true"))
            {
                DataBaseInit(providerName);
                try
                {
                    NewTools.SetAppWebConfig(providerName + "_init", "true");
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }
            }
        }
        /// <summary>
        /// 用户数据初始化
        /// </summary>
        public static void DataBaseInit(string providerName)
        {
            //创建视图
            if (providerName.Equals("mysql"))
            {
                // Only the "mysql" provider is handled. Each step has its own try, so a failing
                // procedure is logged and the later steps still run.
                try
                {
                    var createView = DbSession.Default.FromProc("CreatView");
                    createView.AddInputParameter("isCreat", DbType.Int32, 2);
                    createView.Execute();
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
                try
                {
                    DbSession.Default.FromProc("ModifyBitColumns").Execute();
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
                //创建触发器
                try
                {
                    // Every distinct tbname in tbtree gets insert, update and delete triggers that
                    // rebuild that table's tree rows.
                    var table = DbSession.Default.FromSql("SELECT tbname FROM tbtree GROUP BY tbname").ToDataTable();
                    StringBuilder msgs = new StringBuilder();
                    string sql = "";
                    // {0} is the lowercased table name and {1} the event. The trigger deletes the
                    // table's tbtree rows and rebuilds them level by level, stopping when
                    // ROW_COUNT reports no new rows. Roots have ParentID 0, and each sid appends a
                    // four-digit id to the parent's sid, so id 7 gives "0007" and its child 12
                    // gives "0007,0012". The last child per parent gets '└' and other non-root
                    // rows '├'.
                    string temp = @"
create trigger t_{1}_tree_after_on_{0} after {1} on {0}
for each row
begin
    declare l int DEFAULT(0);
    DECLARE rowcount_ int DEFAULT(1);
    delete from tbtree where tbname = '{0}';

    WHILE rowcount_ > 0 DO
        set rowcount_ = 0;
        IF l = 0 THEN
            insert tbtree select id,parentid,l,right(10000 + id,4),'','','{0}' from {0} where ParentID = 0;
        ELSE
            insert tbtree select a.id,a.parentid,l,CONCAT(b.sid,',',right(10000 + a.id,4)),'','','{0}' from {0} a,tbtree b where a.ParentID = b.id and b.level = (l-1) and b.tbname = '{0}';
        END IF;
        SELECT ROW_COUNT() INTO rowcount_;
        set l = l + 1;
    END WHILE;
    UPDATE tbtree set pre2 = '├' WHERE LEVEL > 0 AND tbname = '{0}';
    UPDATE tbtree SET pre2 = '└' WHERE id IN (SELECT id FROM((SELECT MAX(t1.id) AS id FROM tbtree t1 WHERE t1.level > 0 AND t1.tbname = '{0}' GROUP BY t1.parentid) a)) AND tbname = '{0}';
end;
";
                    // Each trigger is created in its own try so one failure does not stop the
                    // rest; failed statements are collected for the log.
                    foreach (DataRow db in table.Rows)
                    {
                        try
                        {
                            sql = string.Format(temp, db[0].ToString().ToLower(), "insert");
                            DbSession.Default.Excute(sql);
                        }
                        catch (Exception e)
                        {
                            msgs.AppendLine(sql);
                            Log.Error(e);
                        }
                        try
                        {
                            sql = string.Format(temp, db[0].ToString().ToLower(), "update");
                            DbSession.Default.Excute(sql);
                        }
                        catch (Exception e)
                        {
                            msgs.AppendLine(sql);
                            Log.Error(e);
                        }
                        try
                        {
                            sql = string.Format(temp, db[0].ToString().ToLower(), "delete");
                            DbSession.Default.Excute(sql);
                        }
                        catch (Exception e)
                        {
                            msgs.AppendLine(sql);
                            Log.Error(e);
                        }
                    }
                    table.Dispose();
                    if (msgs.Length > 0)
                    {
                        // Failed trigger statements are appended to /updata.sql so they can be run
                        // by hand.
                        string sqlLogPath = IOUtls.GetMapPath("/updata.sql");
                        
                        using (StreamWriter sw = new StreamWriter(sqlLogPath, true, Encoding.UTF8))
                        {
                            sw.Write("需要执行的SQL:------------\r\n" + msgs.ToString());
                        }
                        msgs = null;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }
        }
        /// <summary>
        /// 加密写入在xp下面会有乱码
        /// </summary>
        public static string Encrypt_AES(string str)
        {
            // The key is fixed and ECB mode uses no IV, so the same input always gives the same
            // output.
            byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(strAesKey);
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(str);

            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            rDel.Mode = CipherMode.ECB;
            rDel.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = rDel.CreateEncryptor();

            // PKCS7 pads to whole 16-byte blocks, so a 10-byte input becomes 16 bytes and 24
            // Base64 characters, and a 16-byte input grows to 32 bytes.
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }
    }
}
