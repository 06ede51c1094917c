using System.Collections;

namespace NorbeNix.DORSARIOWebLibrary
{
    /// <summary>One element of a request: its attributes, by name.</summary>
    public class DORSARIOWebXMLElement
    {
        public Hashtable Attribute { get; } = new Hashtable();

        /// <summary>The value of an attribute; "" when the element does not have it.</summary>
        public string GetAttribute(string pName)
        {
            return (string)Attribute[pName] ?? "";
        }
    }
}
