using System.Xml;

namespace GenLib.Utils
{
    /// <summary>
    /// Reads a server response such as &lt;out ok="yes" SKey="..."&gt;&lt;script&gt;...&lt;/script&gt;&lt;/out&gt;.
    /// </summary>
    public class XmlLib
    {
        private XmlDocument _xdDoc = new XmlDocument();

        public XmlLib(string xml)
        {
            _xdDoc.LoadXml(xml);
        }

        /// <summary>
        /// The root element's attribute, or "" when it is absent.
        /// </summary>
        public string GetXmlAttribute(string name)
        {
            return _xdDoc.DocumentElement.GetAttribute(name);
        }

        public XmlAttributeCollection GetXmlAttributeList()
        {
            return _xdDoc.DocumentElement.Attributes;
        }

        public XmlNode GetXmlNode(string xpath)
        {
            return _xdDoc.SelectSingleNode(xpath);
        }
    }
}
