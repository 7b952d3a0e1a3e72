namespace IXTEZO.Web.API
{
    /// <summary>
    /// The site's content modules; "columntype" parameters of #parses are parsed into it.
    /// </summary>
    public enum ColumnType
    {
        Agent,
        Help,
        News,
        Product,
        Project,
    }
}
