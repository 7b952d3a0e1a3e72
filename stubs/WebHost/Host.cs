// Stand-in for the web server (xsp4): the ASP.NET side, runs each request inside the site's AppDomain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

public class Host : MarshalByRefObject
{
    int active;
    volatile bool unloading;

    // Mono unloads the site's AppDomain as soon as web.config, bin/ or App_Code change, even under a running
    // request (the updater saves web.config mid-request); let running requests finish first.
    public Host()
    {
        AppDomain.CurrentDomain.DomainUnload += delegate
        {
            unloading = true;
            for (int i = 0; i < 300 && Volatile.Read(ref active) > 0; i++) Thread.Sleep(100);
        };
    }

    public override object InitializeLifetimeService() { return null; }

    public void Ping() { }

    // headers and responseHeaders are flat name/value pairs. Status -1: this AppDomain is going away and did not
    // run the request (Mono silently drops requests once it starts unloading), so it must go to a new one.
    public void Process(Ticket ticket, string method, string rawUrl, string[] headers, byte[] body, string remoteAddress, int remotePort,
        int localPort, out int status, out string statusDescription, out string[] responseHeaders, out byte[] responseBody)
    {
        status = -1; statusDescription = "Not run"; responseHeaders = new string[0]; responseBody = new byte[0];
        if (unloading) return;
        ticket.Start();
        var wr = new WorkerRequest(method, rawUrl, headers, body, remoteAddress, remotePort, localPort);
        DateTime deadline = DateTime.UtcNow.AddMinutes(10);
        Interlocked.Increment(ref active);
        try
        {
            HttpRuntime.ProcessRequest(wr);
            while (!wr.Done.WaitOne(100))
            {
                if (unloading && !wr.Entered) return;
                if (DateTime.UtcNow > deadline) { status = 504; statusDescription = "Request timed out in the host"; return; }
            }
        }
        finally { Interlocked.Decrement(ref active); }
        status = wr.Status;
        statusDescription = wr.StatusDescription;
        responseHeaders = wr.ResponseHeaders.ToArray();
        responseBody = wr.ResponseBody.ToArray();
    }
}

class WorkerRequest : HttpWorkerRequest
{
    readonly string method, rawUrl, uriPath, filePath, pathInfo, query, remoteAddress, serverName;
    readonly int remotePort, localPort, serverPort;
    readonly string[] known = new string[RequestHeaderMaximum];
    readonly List<string[]> unknown = new List<string[]>();
    readonly byte[] body;
    bool headersSent;
    public readonly ManualResetEvent Done = new ManualResetEvent(false);
    public volatile bool Entered;
    public int Status = 200;
    public string StatusDescription = "OK";
    public readonly List<string> ResponseHeaders = new List<string>();
    public readonly MemoryStream ResponseBody = new MemoryStream();

    public WorkerRequest(string method, string rawUrl, string[] headers, byte[] body, string remoteAddress, int remotePort, int localPort)
    {
        this.method = method; this.rawUrl = rawUrl; this.body = body ?? new byte[0];
        this.remoteAddress = remoteAddress; this.remotePort = remotePort; this.localPort = localPort;
        int q = rawUrl.IndexOf('?');
        uriPath = Uri.UnescapeDataString(q < 0 ? rawUrl : rawUrl.Substring(0, q));
        query = q < 0 ? "" : rawUrl.Substring(q + 1);
        for (int i = 0; i + 1 < headers.Length; i += 2)
        {
            int index = GetKnownRequestHeaderIndex(headers[i]);
            if (index >= 0) known[index] = known[index] == null ? headers[i + 1] : known[index] + ", " + headers[i + 1];
            else unknown.Add(new[] { headers[i], headers[i + 1] });
        }
        // Request.Url follows the Host header, as behind a real web server.
        string host = known[HeaderHost];
        serverName = "127.0.0.1"; serverPort = localPort;
        if (!string.IsNullOrEmpty(host))
        {
            int colon = host.LastIndexOf(':');
            int port;
            if (colon > 0 && host.IndexOf(']', colon) < 0 && int.TryParse(host.Substring(colon + 1), out port)) { serverName = host.Substring(0, colon); serverPort = port; }
            else { serverName = host; serverPort = 80; }
        }
        // "/Service.asmx/Method" is file "/Service.asmx" plus path info "/Method".
        filePath = uriPath; pathInfo = "";
        for (int i = uriPath.IndexOf('/', 1); i > 0; i = uriPath.IndexOf('/', i + 1))
        {
            string prefix = uriPath.Substring(0, i);
            if (prefix.Substring(prefix.LastIndexOf('/')).IndexOf('.') >= 0 && File.Exists(MapPath(prefix)))
            {
                filePath = prefix; pathInfo = uriPath.Substring(i);
                break;
            }
        }
    }

    public override string GetHttpVerbName() { return method; }
    /// <summary>
    /// The version is fixed to HTTP/1.1 here, whatever the client sent; xsp reports the version
    /// from the request line.
    /// </summary>
    public override string GetHttpVersion() { return "HTTP/1.1"; }
    public override string GetRawUrl() { return rawUrl; }
    public override string GetUriPath() { return uriPath; }
    public override string GetFilePath() { return filePath; }
    public override string GetPathInfo() { return pathInfo; }
    public override string GetQueryString() { return query; }
    public override byte[] GetQueryStringRawBytes() { return Encoding.UTF8.GetBytes(query); }
    public override string GetProtocol() { return "http"; }
    /// <summary>
    /// Requests always count as plain http in this stub; xsp can also serve HTTPS, where this is
    /// true.
    /// </summary>
    public override bool IsSecure() { return false; }
    public override string GetRemoteAddress() { return remoteAddress; }
    public override string GetRemoteName() { return remoteAddress; }
    public override int GetRemotePort() { return remotePort; }
    /// <summary>
    /// The local address is fixed here; xsp gives the address of the socket the request arrived on.
    /// </summary>
    public override string GetLocalAddress() { return "127.0.0.1"; }
    public override int GetLocalPort() { return serverPort; }
    public override string GetServerName() { return serverName; }
    public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }
    public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }
    public override string GetFilePathTranslated() { return MapPath(filePath); }
    public override string MapPath(string virtualPath)
    {
        string root = HttpRuntime.AppDomainAppPath;
        if (string.IsNullOrEmpty(virtualPath) || virtualPath == "/") return root;
        if (virtualPath.StartsWith("~")) virtualPath = virtualPath.Substring(1);
        return Path.Combine(root, virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
    }
    public override string GetServerVariable(string name)
    {
        // A non-CGI HTTP/1.1 request makes Mono chunk the body itself; this keeps the body plain.
        if (name == "GATEWAY_INTERFACE") return "CGI/1.1";
        if (name == "SERVER_SOFTWARE") return "WebHost";
        return null;
    }
    public override string GetKnownRequestHeader(int index) { return known[index]; }
    public override string GetUnknownRequestHeader(string name)
    {
        foreach (var h in unknown) if (string.Equals(h[0], name, StringComparison.OrdinalIgnoreCase)) return h[1];
        return null;
    }
    public override string[][] GetUnknownRequestHeaders() { return unknown.ToArray(); }
    public override byte[] GetPreloadedEntityBody() { return body; }
    public override int GetPreloadedEntityBodyLength() { return body.Length; }
    public override bool IsEntireEntityBodyIsPreloaded() { return true; }
    public override int GetTotalEntityBodyLength() { return body.Length; }
    public override int ReadEntityBody(byte[] buffer, int size) { return 0; }
    /// <summary>
    /// The client always counts as connected here; xsp checks its socket, so a dropped client shows
    /// up there.
    /// </summary>
    public override bool IsClientConnected() { return true; }
    public override bool HeadersSent() { return headersSent; }

    public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; StatusDescription = statusDescription; }
    public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
    public override void SendUnknownResponseHeader(string name, string value) { ResponseHeaders.Add(name); ResponseHeaders.Add(value); }
    /// <summary>
    /// The calculated length is dropped, so no Content-Length header reaches ResponseHeaders; under
    /// the HttpWorkerRequest contract a real server sends it as a header.
    /// </summary>
    public override void SendCalculatedContentLength(int contentLength) { }
    public override void SendCalculatedContentLength(long contentLength) { }
    public override void SendResponseFromMemory(byte[] data, int length) { headersSent = true; ResponseBody.Write(data, 0, length); }
    public override void SendResponseFromMemory(IntPtr data, int length)
    {
        var buffer = new byte[length];
        Marshal.Copy(data, buffer, 0, length);
        SendResponseFromMemory(buffer, length);
    }
    public override void SendResponseFromFile(string filename, long offset, long length)
    {
        using (var f = File.OpenRead(filename)) SendFromStream(f, offset, length);
    }
    public override void SendResponseFromFile(IntPtr handle, long offset, long length)
    {
        using (var f = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read)) SendFromStream(f, offset, length);
    }
    void SendFromStream(Stream f, long offset, long length)
    {
        if (length < 0) length = f.Length - offset;
        f.Seek(offset, SeekOrigin.Begin);
        var buffer = new byte[length];
        int n = 0, r;
        while (n < length && (r = f.Read(buffer, n, (int)length - n)) > 0) n += r;
        SendResponseFromMemory(buffer, n);
    }
    // Mono ends requests that fail before the pipeline starts (bad web.config, App_Code errors) with a final flush
    // and CloseConnection, but without EndOfRequest.
    public override void FlushResponse(bool finalFlush) { headersSent = true; if (finalFlush) Done.Set(); }
    public override void CloseConnection() { Done.Set(); }
    public override void EndOfRequest() { Done.Set(); }
    // Mono calls this once the request has got its HttpApplication, i.e. it is really being run.
    public override void SetEndOfSendNotification(EndOfSendNotification callback, object extraData)
    {
        Entered = true;
        base.SetEndOfSendNotification(callback, extraData);
    }
}
