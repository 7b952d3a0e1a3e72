/*
 * Serves NVelocity templates from files under a base folder set through Init, and reports file
 * write times so the engine can tell when a cached template is out of date.
 */
using System;
using System.IO;
using Commons.Collections;
using NVelocity.Exception;
using NVelocity.Runtime.Resource;
using NVelocity.Runtime.Resource.Loader;

namespace NVEngine.Custom
{
    /// <summary>
    /// The "file" resource loader: templates are files under the configured path (the site's
    /// folder), named by their site path such as "/template/index.html".
    /// </summary>
    public class CustomResourceLoader : ResourceLoader
    {
        private string path = string.Empty;

        public override void Init(ExtendedProperties configuration)
        {
            path = configuration.GetString("path", string.Empty);
        }

        public override Stream GetResourceStream(string source)
        {
            string file = GetFile(source);
            if (!File.Exists(file))
                throw new ResourceNotFoundException(string.Format("CustomResourceLoader: cannot find resource '{0}'", source));
            // FileShare.ReadWrite lets the template be opened while another process has it open
            // for writing.
            return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public override long GetLastModified(Resource resource)
        {
            string file = GetFile(resource.Name);
            // A missing file gives 0, which differs from the time stored when it was loaded, so
            // IsSourceModified reports it changed.
            return File.Exists(file) ? File.GetLastWriteTime(file).Ticks : 0;
        }

        public override bool IsSourceModified(Resource resource)
        {
            return GetLastModified(resource) != resource.LastModified;
        }

        private string GetFile(string source)
        {
            // The leading '/' is trimmed because Path.Combine would otherwise treat the name as
            // rooted and drop the base folder.
            return Path.Combine(path, source.Replace('\\', '/').TrimStart('/'));
        }
    }
}
