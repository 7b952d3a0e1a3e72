// Stand-in for the web server (xsp4): listens on http://127.0.0.1:<port>/ and hands each request to the ASP.NET host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using System.Web.Hosting;

static class Program
{
    static string sitePath;
    static Host host;
    static readonly object hostLock = new object();

    static int Main(string[] args)
    {
        if (args.Length != 2) { Console.Error.WriteLine("usage: mono WebHost.exe <site folder> <port>"); return 2; }
        sitePath = Path.GetFullPath(args[0]);
        int port = int.Parse(args[1]);
        CopySelfToBin();
        int w, io;
        ThreadPool.GetMinThreads(out w, out io);
        ThreadPool.SetMinThreads(Math.Max(w, 32), Math.Max(io, 32));
        GetHost(null);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        AcceptAnyHost(listener, port);
        Console.WriteLine("WebHost listening on http://127.0.0.1:" + port + "/");
        Console.Out.Flush();
        while (true)
        {
            try { ThreadPool.QueueUserWorkItem(Serve, listener.GetContext()); }
            catch (Exception e) { Console.Error.WriteLine("WebHost: " + e.Message); }
        }
    }

    // Mono's HttpListener answers 400 "Invalid host" unless the Host header names a prefix's host, and a "*" prefix
    // would bind every interface. So the socket stays on 127.0.0.1 and a "*" prefix is added to that endpoint only.
    static void AcceptAnyHost(HttpListener listener, int port)
    {
        var flags = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var asm = typeof(HttpListener).Assembly;
        var epl = asm.GetType("System.Net.EndPointManager").GetMethod("GetEPListener", flags)
            .Invoke(null, new object[] { "127.0.0.1", port, listener, false });
        var prefix = Activator.CreateInstance(asm.GetType("System.Net.ListenerPrefix"), flags, null, new object[] { "http://*:" + port + "/" }, null);
        epl.GetType().GetMethod("AddPrefix", flags).Invoke(epl, new[] { prefix, listener });
    }

    // ApplicationHost loads the Host type in the new AppDomain from <site>/bin.
    static void CopySelfToBin()
    {
        string self = typeof(Program).Assembly.Location;
        string bin = Path.Combine(sitePath, "bin");
        string dest = Path.Combine(bin, "WebHost.exe");
        Directory.CreateDirectory(bin);
        if (File.Exists(dest) && Same(File.ReadAllBytes(self), File.ReadAllBytes(dest))) return;
        File.Copy(self, dest, true);
    }

    static bool Same(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    // Creates the host, or a new one when 'dead' is still the current one (its AppDomain was unloaded).
    static Host GetHost(Host dead)
    {
        lock (hostLock)
        {
            if (host != null && host == dead)
            {
                // Mono 6.8 can crash (SIGSEGV in mono_domain_free) when a new AppDomain starts work while the
                // old one is still being freed; give the unloader time to finish first.
                Thread.Sleep(2000);
                host = null;
            }
            if (host == null)
                host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", sitePath);
            return host;
        }
    }

    // The old AppDomain lets its running requests finish before it goes; then a new one can start.
    static void WaitUntilGone(Host h)
    {
        for (int i = 0; i < 350; i++)
        {
            try { h.Ping(); }
            catch (Exception e) when (e is AppDomainUnloadedException || e is RemotingException) { GetHost(h); return; }
            Thread.Sleep(100);
        }
    }

    static void Serve(object state)
    {
        var ctx = (HttpListenerContext)state;
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            byte[] body = new byte[0];
            if (req.HasEntityBody)
                using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
            var headers = new List<string>();
            bool hasLength = false;
            for (int i = 0; i < req.Headers.Count; i++)
            {
                string name = req.Headers.GetKey(i);
                if (string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase)) hasLength = true;
                headers.Add(name);
                headers.Add(req.Headers.Get(i));
            }
            if (!hasLength && body.Length > 0) { headers.Add("Content-Length"); headers.Add(body.Length.ToString()); }
            string path = req.RawUrl;
            if (!path.StartsWith("/")) path = req.Url.PathAndQuery;

            int status = 503; string desc = "Site restarted during the request"; string[] outHeaders = new string[0]; byte[] outBody = new byte[0];
            for (int attempt = 0; attempt < 3; attempt++)
            {
                Host h = GetHost(null);
                var ticket = new Ticket();
                try
                {
                    h.Process(ticket, req.HttpMethod, path, headers.ToArray(), body, req.RemoteEndPoint.Address.ToString(), req.RemoteEndPoint.Port,
                        req.LocalEndPoint.Port, out status, out desc, out outHeaders, out outBody);
                    if (status != -1) break;
                    WaitUntilGone(h);
                }
                catch (Exception e) when (e is AppDomainUnloadedException || e is RemotingException)
                {
                    // The site's AppDomain was unloaded: start a new one, and run the request there unless it had
                    // already started in the old one.
                    Console.Error.WriteLine("WebHost: the site's AppDomain is gone (" + e.GetType().Name + "), starting a new one");
                    GetHost(h);
                    if (ticket.Started) break;
                }
            }
            if (status == -1) { status = 503; desc = "Site restarting"; }

            res.StatusCode = status;
            if (!string.IsNullOrEmpty(desc)) res.StatusDescription = desc;
            for (int i = 0; i + 1 < outHeaders.Length; i += 2)
            {
                string name = outHeaders[i], value = outHeaders[i + 1];
                switch (name.ToLowerInvariant())
                {
                    case "content-length": case "transfer-encoding": case "connection": case "keep-alive": case "server": case "date": break;
                    case "content-type": res.ContentType = value; break;
                    case "location": res.RedirectLocation = value; break;
                    default:
                        try { res.Headers.Add(name, value); }
                        catch (Exception e) { Console.Error.WriteLine("WebHost: header " + name + ": " + e.Message); }
                        break;
                }
            }
            res.ContentLength64 = outBody.Length;
            if (req.HttpMethod != "HEAD" && outBody.Length > 0) res.OutputStream.Write(outBody, 0, outBody.Length);
            res.Close();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("WebHost: " + req.HttpMethod + " " + req.RawUrl + ": " + e);
            try { res.StatusCode = 500; res.Close(); } catch { }
        }
    }
}

// Lets the main domain see whether a request had started in a site AppDomain that then went away.
public class Ticket : MarshalByRefObject
{
    public bool Started;
    public void Start() { Started = true; }
    public override object InitializeLifetimeService() { return null; }
}
