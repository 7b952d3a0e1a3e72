<%@ Application Language="C#" %>
<script runat="server">
    // The site's start. The first request sets the site up and runs the updater when it is due;
    // every request then passes the page cache, the redirect and the URLOverride.config rules,
    // and the OldRewrite rules when none of those took it.
    private static bool Started;
    private static readonly object StartLock = new object();

    protected void Application_BeginRequest(object sender, EventArgs e)
    {
        lock (StartLock)
        {
            if (!Started)
            {
                Started = true;
                try
                {
                    IXTEZO.Updata.AutomaticUpdata.UpdataEntities();
                    IXTEZO.Updata.AutomaticUpdata.AutomaticUpdataFn(false);
                }
                catch (Exception ex)
                {
                    NVEngine.Log.Error(ex);
                }
            }
        }
        bool isMobile = NVEngine.NVTempHelp.GetIsMobile(Context, null);
        if (!NVEngine.Tools.URLReWrite.ReadCache(Context, isMobile))
            NVEngine.Rewrites.OldRewrite.ExecuteRewrite(Context, isMobile, Request.Path.ToLower(), IXTEZO.OConfig.Common.ReWriteUrlExt);
    }
</script>
