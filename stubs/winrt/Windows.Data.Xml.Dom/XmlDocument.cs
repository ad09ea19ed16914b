// Stand-in for the WinRT class Windows.Data.Xml.Dom.XmlDocument (Windows SDK metadata, not served
// here): the toast content document, parsed by System.Xml so malformed toast XML fails as it
// would on Windows.
namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        private readonly System.Xml.XmlDocument _document = new System.Xml.XmlDocument();

        public void LoadXml(string xml)
        {
            _document.LoadXml(xml);
        }

        public string GetXml()
        {
            return _document.OuterXml;
        }
    }
}
