<%@ Page Language="C#" %>
<script runat="server">
    // Renders the template named by ?temp= (index.html by default) from the template folder:
    // one file through GetHtmlByTemp; a ";"-list, "?name=value" parameters or an "M_" phone
    // template through LoadNVTemp. The context says whether the visitor is on a phone.
    protected void Page_Load(object sender, EventArgs e)
    {
        string temp = Request.QueryString["temp"] ?? "index.html";
        if (temp.IndexOfAny(new char[] { '/', '\\' }) > -1)
            throw new HttpException(404, "Not found");
        NVelocity.VelocityContext context = NVEngine.NVTempHelp.GetVelocityContext();
        NVEngine.NVTempHelp.GetIsMobile(Context, context);
        if (temp.IndexOfAny(new char[] { ';', '?' }) > -1 || temp.StartsWith("M_", StringComparison.OrdinalIgnoreCase))
            Response.Write(NVEngine.NVTempHelp.LoadNVTemp(context, temp));
        else
            Response.Write(NVEngine.NVTempHelp.GetHtmlByTemp(NVEngine.NVTempHelp.Temppath + temp, context));
    }
</script>
