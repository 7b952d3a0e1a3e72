using System;
using System.IO;
using System.Text;
using System.Web;

namespace IXTEZO.Utls
{
    /// <summary>
    /// File helpers for the site's folder.
    /// </summary>
    public static class IOUtls
    {
        /// <summary>
        /// Maps a site path ("/", "~/Config/", "\web.config") to a physical path; a path ending in
        /// '/' keeps its trailing separator.
        /// </summary>
        public static string GetMapPath(string path)
        {
            path = path.Replace('\\', '/');
            string mapPath = HttpContext.Current.Server.MapPath(path);
            if (path.EndsWith("/") && !mapPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                mapPath += Path.DirectorySeparatorChar;
            return mapPath;
        }

        public static string ReadFile(string path)
        {
            return ReadFile(path, Encoding.UTF8);
        }

        public static string ReadFile(string path, Encoding encoding)
        {
            return File.ReadAllText(path, encoding);
        }

        public static void WriteFile(string path, string text)
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(path, text);
        }
    }
}
