<%-- Stand-in for the update site's web service: tells a site which update packages are newer than its version. --%>
<%@ WebService Language="C#" Class="WebService" %>
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Services;

[WebService(Namespace = "http://tempuri.org/")]
public class WebService : System.Web.Services.WebService
{
    // site is "host,port,curversion" (unused); version may carry a prefix such as "av" or "e_".
    // Answer: "id||file||description||version||code" for each newer package, ascending, joined by "#$#".
    [WebMethod]
    public string GetNextVersion(string site, string version)
    {
        Version asked = ParseVersion(version) ?? new Version(0, 0);
        var newer = new SortedList<Version, string>();
        string root = Server.MapPath("~/packages");
        if (Directory.Exists(root))
            foreach (string dir in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(dir);
                Version v = ParseVersion(name);
                if (v != null && v > asked && !newer.ContainsKey(v)) newer.Add(v, name);
            }
        var entries = new List<string>();
        foreach (string name in newer.Values)
            entries.Add((entries.Count + 1) + "||/packages/" + name + ".zip||Update to version " + name + "||" + name + "||" + name.Replace('.', '_'));
        return string.Join("#$#", entries);
    }

    static Version ParseVersion(string s)
    {
        Version v;
        return Version.TryParse(Regex.Replace(s ?? "", "^[^0-9]+", ""), out v) ? v : null;
    }
}
