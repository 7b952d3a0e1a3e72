/*
 * Rolls the site back from the most recent recorded update to the version it replaced. The
 * constructor reads the newest tbUpdateRecord row and, when its Xml column mentions "Backup",
 * keeps that XML and the row's version pair. Reduction then deserializes the XML into a dictionary
 * of string arrays and, for each entry, moves the live file aside into a per-rollback folder and
 * moves the backup copy into its place. After the files are handled it deletes the update record
 * and writes the earlier version back to the CurVersion setting. Both steps use the HttpContext
 * captured at construction, so the object must be created during a request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.IO;
using BlueCrystal.Data;
using System.Xml.Serialization;
using System.Xml;
using System.Text.RegularExpressions;
using NVEngine.Tools;
using NVEngine.Updata;
using IXTEZO.Utls;
namespace IXTEZO.Updata
{
    public class AutomaticReduction
    {
        /// <summary>
        /// Captured from HttpContext.Current in the constructor; Reduction needs it for
        /// Server.MapPath, so an instance built outside a request has no context to map paths with.
        /// </summary>
        protected HttpContext Context;
        /// <summary>
        /// 序列化后字典
        /// </summary>
        SerializableDictionary<string, string[]> serializableDictionary;
        /// <summary>
        /// 文件夹日期
        /// </summary>
        string CurDate;
        string _CurDate;
        /// <summary>
        /// 当前版本
        /// </summary>
        string _CurVersion = string.Empty;
        /// <summary>
        /// 还原之前的版本 
        /// </summary>
        string _BeforeVersion = string.Empty;
        /// <summary>
        /// 序列化后产生的xml数据
        /// </summary>
        string Xml = string.Empty;
        /// <summary>
        /// 备份目录
        /// </summary>
        string ReductionFile = "/Reduction/";
        /// <summary>
        /// 本地目录
        /// </summary>
        string LocDirectory = "/";

        #region 前台管理员设置覆盖后台
        /// <summary>
        /// 前台管理员路径
        /// </summary>
        Regex MANAGER = new Regex(@"\\manager\\", RegexOptions.IgnoreCase);
        /// <summary>
        /// 覆盖后台路径
        /// </summary>
        string overridemanagerpath = "\\" + NewTools.GetAppWebConfig("overridemanagerpath").ToLower() + "\\";
        #endregion

        public AutomaticReduction()
        {
            Context = HttpContext.Current;
            DataTable table = DbSession.Default.FromSql("select top 1 * from tbUpdateRecord order by UpdateTime desc").ToDataTable();
            if (table != null && table.Rows.Count > 0)
            {
                // Xml is assigned before the "Backup" check, so it keeps the row's XML even when
                // the check fails, while both versions stay empty.
                if (!string.IsNullOrEmpty(Xml = table.Rows[0]["Xml"].ToString()) && Xml.Contains("Backup"))
                {
                    _CurVersion = table.Rows[0]["UpdateVersion"].ToString();
                    _BeforeVersion = table.Rows[0]["CurVersion"].ToString();
                    CurDate = "_version_" + BeforeVersion.Replace(".", "-") + ((DateTime)table.Rows[0]["UpdateTime"]).ToString("_yyyyMMddHH");
                }
            }
            // A before version containing "av" is blanked, which makes IsBeforeVersion false.
            if (_BeforeVersion.Contains("av"))
                _BeforeVersion = string.Empty;
        }

        /// <summary>
        /// 还原
        /// </summary>
        /// <returns></returns>
        public bool Reduction()
        {
            //反序列化
            XmlSerializer deserializer = new XmlSerializer(typeof(SerializableDictionary<string, string[]>));
            using (StringReader stream = new StringReader(Xml))
            using (XmlReader reader = XmlReader.Create(stream))
                serializableDictionary = deserializer.Deserialize(reader) as SerializableDictionary<string, string[]>;
            // Nothing is moved when the XML yields no entries.
            if (serializableDictionary == null || serializableDictionary.Count == 0)
                return false;

            LocDirectory = Context.Server.MapPath("~/");
            //备份文件夹目录
            string NewReductionFile = ReductionFile + BeforeVersion.Replace(".", "_") + "_To_" + CurVersion.Replace(".", "_");
            // Example: BeforeVersion "1.2" and CurVersion "1.3" give /Reduction/1_2_To_1_3, mapped
            // to a physical path that ends in exactly one backslash, so attr[0] can be appended
            // directly.
            string absolutePath = Context.Server.MapPath(NewReductionFile).TrimEnd('\\') + "\\";
            NewTools.GetAppWebConfig("ReductionExists", false);
            if (!Directory.Exists(absolutePath))
                Directory.CreateDirectory(absolutePath);
            int i = -1;
            try
            {
                foreach (KeyValuePair<string, string[]> kvp in serializableDictionary)
                {
                    // Each value is read by position: index 0 names the file inside the rollback
                    // folder, index 2 is the live path relative to the site root, and index 3 is
                    // the backup path relative to the site root, empty when the update added the
                    // file.
                    string[] attr = kvp.Value;
                    string backupFile = attr[3];
                    // A "\manager\" segment in the live path, in any case, becomes the configured
                    // override folder; for example D:\site\Manager\a.aspx with the setting "Admin"
                    // becomes D:\site\admin\a.aspx, since the setting is lower-cased.
                    string newPath = MANAGER.Replace(LocDirectory + attr[2], overridemanagerpath);
                    bool liveFileExists = File.Exists(newPath);//判断是后台权限文件
                    // With no backup, the file did not exist before the update, so restoring means
                    // taking the live file out by moving it into the rollback folder as attr[0] +
                    // ".bak".
                    if (string.IsNullOrEmpty(backupFile))
                    {//新增文件
                        if (liveFileExists)
                        {
                            string filePath = absolutePath + attr[0] + ".bak";
                            // attr[0] may contain subfolders, so the folder part up to the last
                            // backslash is created first.
                            int slashIndex = filePath.LastIndexOf('\\');
                            //不存在目录就创建
                            if (slashIndex > 0)
                            {
                                string filePathDir = filePath.Substring(0, slashIndex + 1);
                                if (!Directory.Exists(filePathDir))
                                    Directory.CreateDirectory(filePathDir);
                            }
                            // File.Move throws when the target exists, so an older .bak from an
                            // earlier run is removed first.
                            if (File.Exists(filePath))
                                File.Delete(filePath);
                            File.Move(newPath, filePath);
                            File.Delete(newPath);
                        }
                        continue;
                    }
                    backupFile = LocDirectory + backupFile;
                    // When the backup file is already gone, the entry is skipped and the live file
                    // stays as it is.
                    if (File.Exists(backupFile))
                    {
                        if (liveFileExists)
                        {//判断是后台权限文件
                            string filePath = absolutePath + attr[0] + ".bak";
                            int slashIndex = filePath.LastIndexOf('\\');
                            //不存在目录就创建
                            if (slashIndex > 0)
                            {
                                string filePathDir = filePath.Substring(0, slashIndex + 1);
                                if (!Directory.Exists(filePathDir))
                                    Directory.CreateDirectory(filePathDir);
                            }
                            if (File.Exists(filePath))
                                File.Delete(filePath);
                            File.Move(newPath, filePath);
                        }
                        if (File.Exists(newPath))
                            File.Delete(newPath);
                        // The backup is moved, not copied, so after a run the backup location no
                        // longer holds it.
                        File.Move(backupFile, newPath);
                    }
                }
                // Every record whose UpdateVersion equals CurVersion is removed, with single
                // quotes doubled inside the literal; the setting is rolled back only if at least
                // one row was deleted.
                i = DbSession.Default.FromSql("delete tbUpdateRecord where UpdateVersion='" + CurVersion.Replace("'", "''") + "'").Execute();
                if (i > 0)
                    NewTools.SetAppWebConfig("CurVersion", BeforeVersion);
            }
            catch (Exception ex)
            {
                // Files moved before the failure stay where they are, and only the inner message
                // is kept.
                throw new Exception("还原文件失败：" + ex.Message);
            }
            // Returns false when no record was deleted, even though the files have already been
            // restored.
            if (i < 1)
                return false;
            return true;
        }
        /// <summary>
        /// 是否存在前版本
        /// </summary>
        public bool IsBeforeVersion
        {
            get
            {
                // True only when the constructor found a record mentioning "Backup" with both
                // versions set and a before version without "av".
                return !string.IsNullOrEmpty(CurVersion) && !string.IsNullOrEmpty(BeforeVersion);
            }
        }
        /// <summary>
        /// 当前版本
        /// </summary>
        public string CurVersion
        {
            get
            {
                return _CurVersion;
            }
        }
        /// <summary>
        ///  还原之前的版本     
        /// </summary>
        public string BeforeVersion
        {
            get
            {
                return _BeforeVersion;
            }
        }

    }
}
