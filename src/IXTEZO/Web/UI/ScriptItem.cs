namespace IXTEZO.Web.UI
{
    /// <summary>
    /// Where a page writes a script or style reference.
    /// </summary>
    public enum Position
    {
        Header,
        Footer,
    }

    /// <summary>
    /// A script reference of the current request.
    /// </summary>
    public class ScriptItem
    {
        public ScriptItem(string url, Position position)
        {
            Url = url;
            Position = position;
        }

        public string Url { get; }
        public Position Position { get; }
    }

    /// <summary>
    /// A style sheet reference of the current request.
    /// </summary>
    public class StyleItem
    {
        public StyleItem(string url, Position position)
        {
            Url = url;
            Position = position;
        }

        public string Url { get; }
        public Position Position { get; }
    }
}
