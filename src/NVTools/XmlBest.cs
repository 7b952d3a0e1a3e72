namespace NVTools
{
    /// <summary>
    /// The base of the records XmlUtil keeps in /Config/&lt;Type&gt;.xml.
    /// </summary>
    public class XmlBest
    {
        public int ID { get; set; }
        public int OrderID { get; set; }
    }
}
