/*
 * Runs a throwaway copy of a site folder under the WebHost stub so tests can drive it over HTTP.
 * The constructor copies the folder into a new temp directory and adds the built assemblies when
 * the source is the main site. It then picks a loopback port, lets the caller write files and
 * settings, and starts the host last, so everything prepared is on disk when the host first loads.
 * Get and Restart act on the running process held in a shared field, and Dispose kills it and
 * deletes the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NVEngine.Tests
{
    /// <summary>
    /// A copy of site/ (or of another site folder) served by stubs/WebHost on a free loopback port,
    /// with the built assemblies in its bin. Files the test needs are written into the copy before
    /// it starts.
    /// </summary>
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// Resolved once per test run by walking up from the assembly directory; every path in the
        /// class is built from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        public readonly string Folder;
        public readonly int Port;
        private Process process;

        /// <summary>
        /// Port is assigned before prepare runs, so prepare may already call Url; Start comes last
        /// so the host reads the prepared files.
        /// </summary>
        public Site(Action<Site> prepare = null, string source = "site")
        {
            // The first eight hex digits of a dashless GUID give each instance its own folder, for
            // example nvsite-3f2a9c1b.
            Folder = Path.Combine(Path.GetTempPath(), "nvsite-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Copy(Path.Combine(Root, source), Folder);
            // Only the main site gets the built assemblies; for any other source the copy ends up
            // with no bin at all, because Copy deletes it.
            if (source == "site")
            {
                string bin = Path.Combine(Root, "src", "bin", "Debug", "net48");
                Directory.CreateDirectory(Path.Combine(Folder, "bin"));
                foreach (string dll in Directory.GetFiles(bin, "*.dll"))
                    File.Copy(dll, Path.Combine(Folder, "bin", Path.GetFileName(dll)), true);
            }
            Port = FreePort();
            if (prepare != null)
                prepare(this);
            Start();
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        public string PathOf(string file)
        {
            // The leading slash is trimmed because Path.Combine returns a rooted second argument
            // unchanged, which would point outside the copy.
            return Path.Combine(Folder, file.TrimStart('/'));
        }

        public void Write(string file, string text)
        {
            // Missing parent folders are created, so files in new subfolders such as
            // template/newdir can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(file)));
            File.WriteAllText(PathOf(file), text);
        }

        public string Read(string file)
        {
            return File.ReadAllText(PathOf(file));
        }

        /// <summary>
        /// Sets a key of Config/Appsetting.config (before the site starts).
        /// </summary>
        public void Setting(string key, string value)
        {
            // Each call loads and saves the whole file; an existing add element keeps its place
            // and only its value changes, while a missing one is appended at the end of the root
            // element.
            string file = PathOf("Config/Appsetting.config");
            var doc = new System.Xml.XmlDocument();
            doc.Load(file);
            var node = doc.SelectSingleNode("/appSettings/add[@key='" + key + "']") as System.Xml.XmlElement;
            if (node == null)
            {
                node = doc.CreateElement("add");
                node.SetAttribute("key", key);
                doc.DocumentElement.AppendChild(node);
            }
            node.SetAttribute("value", value);
            doc.Save(file);
        }

        public Answer Get(string path, string host = null, string agent = null, string cookie = null)
        {
            // The retry is made once, and only when no HTTP response came back, the host exits
            // within 60 seconds and its exit code is one of the two listed; any other failure
            // propagates.
            try
            {
                return Send(path, host, agent, cookie);
            }
            catch (WebException e) when (e.Response == null && process.WaitForExit(60000) && (process.ExitCode == 134 || process.ExitCode == 139))
            {
                // Mono 6.8 now and then aborts the host while the site restarts; as run.sh start does, start it again.
                Start();
                return Send(path, host, agent, cookie);
            }
        }

        private Answer Send(string path, string host, string agent, string cookie)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url(path));
            // Redirects are not followed, so tests see the 3xx status and its Location themselves.
            request.AllowAutoRedirect = false;
            // Each request opens a new connection, so none is reused after the host restarts.
            request.KeepAlive = false;
            request.Timeout = 120000;
            if (host != null)
                request.Host = host;
            if (agent != null)
                request.UserAgent = agent;
            if (cookie != null)
                request.Headers["Cookie"] = cookie;
            HttpWebResponse response;
            try
            {
                // GetResponse throws for error statuses; when the exception carries a response it
                // is used like a success, so a 404 or 500 comes back as an Answer instead of an
                // exception.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            // The body is read as UTF-8 whatever charset the response names.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new Answer((int)response.StatusCode, response.Headers["Location"], reader.ReadToEnd());
        }

        /// <summary>
        /// Stops and starts the host process, so the site starts anew.
        /// </summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        private void Start()
        {
            // WebHost.exe runs under mono with the site folder and port as arguments; both paths
            // are quoted so spaces survive.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "stubs", "WebHost", "bin", "Debug", "net48", "WebHost.exe") + "\" \"" + Folder + "\" " + Port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(info);
            var ready = new ManualResetEvent(false);
            // The host counts as ready only once a stdout line begins with "WebHost listening";
            // the handler is attached before reading begins, so that line cannot be missed.
            process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("WebHost listening")) ready.Set(); };
            // Standard error is read and discarded so its redirected pipe keeps draining.
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Waits up to 60 seconds, then throws with the folder name.
            if (!ready.WaitOne(60000))
                throw new InvalidOperationException("WebHost did not start for " + Folder);
        }

        private void Stop()
        {
            if (process != null && !process.HasExited)
            {
                // The wait of up to 10 seconds lets the old process normally exit before Start or
                // the folder delete runs.
                process.Kill();
                process.WaitForExit(10000);
            }
        }

        public void Dispose()
        {
            Stop();
            // A delete failing with an IOException is ignored so disposal still completes.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose a free port; the listener is stopped at once
            // so WebHost can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Copy(string from, string to)
        {
            // cp keeps the site's "config" symlink to Config.
            using (Process cp = Process.Start("cp", "-a \"" + from + "\" \"" + to + "\""))
                cp.WaitForExit();
            // The copy's own build output is removed; for the main site the constructor then fills
            // bin with the built assemblies.
            foreach (string name in new[] { "bin", "obj" })
            {
                if (Directory.Exists(Path.Combine(to, name)))
                    Directory.Delete(Path.Combine(to, name), true);
            }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Moves up one directory at a time, trimming a trailing separator first so
            // GetDirectoryName goes up instead of returning the same directory; past the
            // filesystem root dir becomes null.
            while (dir != null && !File.Exists(Path.Combine(dir, "Directory.Build.props")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }

    /// <summary>
    /// Result of one request: numeric status, Location header (null when absent) and the whole
    /// body.
    /// </summary>
    public class Answer
    {
        public readonly int Status;
        public readonly string Location;
        public readonly string Body;

        public Answer(int status, string location, string body)
        {
            Status = status;
            Location = location;
            Body = body;
        }
    }
}
