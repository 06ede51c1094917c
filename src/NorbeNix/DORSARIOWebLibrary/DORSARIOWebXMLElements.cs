using System.Collections;
using System.Xml;

namespace NorbeNix.DORSARIOWebLibrary
{
    /// <summary>
    /// A request of the Excel add-in: an XML document whose root holds elements such as HEAD,
    /// CTRL and DATA, each carrying its values as attributes.
    /// </summary>
    public class DORSARIOWebXMLElements
    {
        /// <summary>The elements under the root, by name.</summary>
        public Hashtable Elements { get; } = new Hashtable();

        public static DORSARIOWebXMLElements ParseXMLBuffer(string pXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(pXml);
            DORSARIOWebXMLElements parsed = new DORSARIOWebXMLElements();
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element) continue;
                DORSARIOWebXMLElement element = new DORSARIOWebXMLElement();
                foreach (XmlAttribute attribute in node.Attributes)
                    element.Attribute[attribute.Name] = attribute.Value;
                parsed.Elements[node.Name] = element;
            }
            return parsed;
        }
    }
}
