/*
 * Stand-in for Windows.Data.Xml.Dom.XmlDocument (Windows Runtime), as far as toast content needs it:
 * LoadXml parses the text and rejects XML that is not well formed, as the real document does.
 */
namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        private readonly System.Xml.XmlDocument _document = new System.Xml.XmlDocument();

        public void LoadXml(string xml) => _document.LoadXml(xml);
    }
}
