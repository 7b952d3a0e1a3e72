// Stand-in for the update site's package download: /packages/<version>.zip zipped on request from packages/<version>/.
using System.IO;
using System.IO.Compression;
using System.Web;

public class PackageZipHandler : IHttpHandler
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        string name = Path.GetFileNameWithoutExtension(context.Request.FilePath);
        string dir = context.Server.MapPath("~/packages/" + name);
        if (!Directory.Exists(dir))
        {
            context.Response.StatusCode = 404;
            context.Response.Write("No package " + HttpUtility.HtmlEncode(name));
            return;
        }
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                string entryName = file.Substring(dir.Length).TrimStart('/', '\\').Replace('\\', '/');
                using (var entry = zip.CreateEntry(entryName).Open())
                using (var source = File.OpenRead(file))
                    source.CopyTo(entry);
            }
        context.Response.ContentType = "application/zip";
        context.Response.BinaryWrite(ms.ToArray());
    }
}
