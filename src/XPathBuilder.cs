namespace EapXmlRepository
{
    /// <summary>
    /// Builds XPath expressions over a document whose elements and attributes are qualified with
    /// one namespace prefix.
    /// </summary>
    public class XPathBuilder
    {
        public XPathBuilder(string defaultNsPrefix)
        {
            DefaultNsPrefix = defaultNsPrefix;
        }

        public string DefaultNsPrefix { get; private set; }

        /// <summary>
        /// "pfx:element", or "/pfx:element" from the document root.
        /// </summary>
        public string QualifiedXPath(bool fromRoot, string element)
        {
            return (fromRoot ? "/" : string.Empty) + QualifiedName(element);
        }

        /// <summary>
        /// "//pfx:a//pfx:b": each element is searched among all descendants of the one before it,
        /// starting at the document root, or at the current node when fromRoot is false.
        /// </summary>
        public string QualifiedXPathRecursiveDescendant(bool fromRoot, params string[] elements)
        {
            string xPath = fromRoot ? string.Empty : ".";
            foreach (string element in elements)
            {
                xPath += "//" + QualifiedName(element);
            }
            return xPath;
        }

        /// <summary>
        /// A predicate such as "[@pfx:attribute='value']".
        /// </summary>
        public string AttributeSearchString(string attribute, bool qualified, string value)
        {
            return "[@" + (qualified ? QualifiedName(attribute) : attribute) + "='" + value + "']";
        }

        private string QualifiedName(string name)
        {
            return string.IsNullOrEmpty(DefaultNsPrefix) ? name : DefaultNsPrefix + ":" + name;
        }
    }
}
