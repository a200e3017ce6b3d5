using System.Xml;
using System.Xml.Linq;

namespace EapXmlRepository
{
    /// <summary>
    /// LINQ to XML view of an EapXmlDocument.
    /// </summary>
    public class EapXDocument : XDocument
    {
        public EapXDocument(XDocument other)
            : base(other)
        {
        }

        public static new EapXDocument Load(XmlReader reader)
        {
            return new EapXDocument(XDocument.Load(reader));
        }
    }
}
