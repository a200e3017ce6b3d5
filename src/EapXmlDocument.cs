using System;
using Xml = System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Schema = System.Xml.Schema;
using XmlLinq = System.Xml.Linq;
using IO = System.IO;

namespace EapXmlRepository
{
    /// <summary>
    /// Encapsulates XmlDocument loading and provides schema support to validate well-formed xml and construct a document
    /// via data provided in the xml
    /// </summary>
    public class EapXmlDocument : Xml.XmlDocument
    {
        /// <summary>
        /// XML namespace prefix
        /// </summary>
        public const string XmlNSPrefix = "xmlns";

        /// <summary>
        /// xsi prefix
        /// </summary>
        private const string XsiPrefix = "xsi";

        /// <summary>
        /// xsi URI
        /// </summary>
        private const string XsiUri = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// nil attribute specifier
        /// </summary>
        private const string NilAttribute = "nil";

        /// <summary>
        /// Xml prefix to use for default namespace (if any) of the document
        /// </summary>
        private string defaultNsPrefix;

        /// <summary>
        /// Contains a list of detected namespace in the root element
        /// </summary>
        private readonly Xml.XmlNamespaceManager nsMgr;

        /// <summary>
        /// Hold's the root particle defined by the root element of the document, from which all other nodes are referenced
        /// against to construct the document xml
        /// </summary>
        private ParticleTreeNode documentRootContext;

        /// <summary>
        /// Constant message used in exception for an unknown element
        /// </summary>
        private const string UnknownElement = "Element not found in schema";

        /// <summary>
        /// Constant error message for the max occurrence of any element
        /// </summary>
        private const string MaxOccurrenceViolation = "Too many elements of same type being added in violation of schema";

        /// <summary>
        /// Signifies that multiple elements are being inserted where the schema details only one element may occur
        /// </summary>
        private const string MultipleItemsInsertedForChoice = "Multiple elements being added where choice is required";

        /// <summary>
        /// Signifies an XML document node is not the correct type for the desired operation
        /// </summary>
        private const string NodeNotXmlElement = "Node is not an XmlElement";

        /// <summary>
        /// Constructor: Instantiate the schema set
        /// </summary>
        public EapXmlDocument()
        {
            nsMgr = new Xml.XmlNamespaceManager(NameTable);
        }

        /// <summary>
        /// Load the XML via schema, then construct a particle tree of the data in the xml
        /// </summary>
        /// <param name="reader">xml reader instance</param>
        public override void Load(Xml.XmlReader reader)
        {
            // Clearing the resolver stops DTDs and external entities from being fetched while the
            // document loads.
            XmlResolver = null;

            base.Load(reader);

            // Root namespace declarations must be registered before the default prefix lookup
            // below can find them.
            CreateNamespacesFromHeader();

            if (DocumentElement != null) {
                defaultNsPrefix = NsMgr.LookupPrefix(DocumentElement.NamespaceURI);

                var rootName = new Xml.XmlQualifiedName(DocumentElement.LocalName, DocumentElement.NamespaceURI);
                // With no matching schema element, an empty context still carries the document
                // root, so later lookups do not hit a null context.
                if (!FindRootParticleFromName(rootName, out documentRootContext))
                    documentRootContext = new ParticleTreeNode();

                documentRootContext.DocumentNode = DocumentElement;
            }
        }

        /// <summary>
        /// Load xml into document without subjecting it to any validation/schema-checking
        /// </summary>
        /// <param name="xmlString">string containing serialized xml</param>
        public void LoadNoValidate(string xmlString)
        {
            IO.StringReader xmlStringData = null;

            try {
                xmlStringData = new IO.StringReader(xmlString);
                LoadXmlFromObject(xmlStringData);
            }

            catch (System.Exception ex) when (EapXml.HandledDocumentException(ex)) {
            }

            finally {
                if (xmlStringData != null)
                    xmlStringData.Close();
            }
        }

        /// <summary>
        /// Read xml from various object i.e. string, system stream and perform validation against collection of schemas
        /// </summary>
        /// <param name="xmlInput">object reference that may be string, string reader etc. </param>
        private void ReadAndValidateXmlInput(object xmlInput, Schema.XmlSchemaSet schemaSet)
        {
            Xml.XmlReader xmlReader = null;

            try {

                xmlReader = EapXml.LoadXmlReader(xmlInput, schemaSet);
                Load(xmlReader);
            }

            catch (System.Exception ex) when (EapXml.HandledDocumentException(ex)) {
            }

            finally {
                if (xmlReader != null)         //if was error while validating xml, then close reader
                    xmlReader.Close();
            }
        }

        /// <summary>
        /// Load an xml string and validate it against schemas passed as strings
        /// </summary>
        /// <param name="xmlString">string containing xml</param>
        /// <param name="schemaStrings">array of strings' containing schema</param>
        public void LoadAndValidateStrings(string xmlString, params string[] schemaStrings)
        {
            // Every reader is closed in finally, even when schema loading fails partway, which is
            // why unfilled slots are null-checked.
            IO.StringReader[] schemaData = new IO.StringReader[schemaStrings.Length];
            IO.StringReader xmlStringData = null;

            try {
                for (int i = 0; i < schemaStrings.Length; i++)
                    schemaData[i] = new IO.StringReader(schemaStrings[i]);

                var schemaSet = LoadAndCompileSchemaSet(out _, out _, schemaData);
                xmlStringData = new IO.StringReader(xmlString);
                ReadAndValidateXmlInput(xmlStringData, schemaSet);
            }

            catch (System.Exception ex) when (EapXml.HandledDocumentException(ex)) {
            }

            finally {
                foreach (var d in schemaData)
                    d?.Close();

                if (xmlStringData != null)
                    xmlStringData.Close();
            }
        }
        /// <summary>
        /// Load an xml file from disk and validate it against schemas 
        /// </summary>
        /// <param name="xmlFile">string containing xml file path</param>
        /// <param name="schemaFile">string containing schema file path</param>

        public void LoadAndValidateFiles(object caller, string xmlFile, string schemaFile)
        {
            EapXmlStream xmlData = null;
            EapXmlStream xsdData = null;

            try {
                xmlData = EapXml.GetResourceStream(caller, xmlFile);
                xsdData = EapXml.GetResourceStream(caller, schemaFile);
                var schemaSet = LoadAndCompileSchemaSet(out _, out _, xsdData);
                ReadAndValidateXmlInput(xmlData, schemaSet);
            }

            catch (System.Exception ex) when (EapXml.HandledDocumentException(ex)) {
            }

            finally {
                xmlData?.Close();
                xsdData?.Close();
            }
        }

        /// <summary>
        /// Loads a collection of schema, resolves those with external dependencies, then adds 
        /// all elements to local collection. Also sets default naming and URI prefixes
        /// </summary>
        /// <param name="defNs">default namespace for document, out param</param>
        /// <param name="defUri">URI of document, out param</param>
        /// <param name="schemaInputs">schema definition(s)</param>
        private Schema.XmlSchemaSet LoadAndCompileSchemaSet(out string? defNs, out string? defUri, params object[] schemaInputs)
        {
            var schemaSet = EapXml.LoadSchemaSet(schemaInputs);
            defNs = null;
            defUri = null;

            try {
                AddNamespacesToNametable(schemaSet);
                GetDefaultNamespaceUsingSchemas(schemaSet, out defNs, out defUri);
                RemoveDuplicateSchemas(schemaSet);
            }

            catch (System.Exception ex) when (EapXml.HandledDocumentException(ex)) {
            }

            return schemaSet;
        }

        /// <summary>
        ///  Load an xml file from disk given a generic 'object' type (i.e. string, stream
        /// </summary>
        /// /// <param name="xmlInput">either a string or XmlTextReader to xml</param>
        private void LoadXmlFromObject(object xmlInput)
        {
            Xml.XmlReader reader = null;

            try {

                reader = EapXml.LoadXmlReader(xmlInput, null);
                Load(reader);
            }

            catch (System.Exception ex) when (EapXml.HandledDocumentException(ex)) {
            }

            finally {
                if (reader != null)    //if was an error then close reader from previous steps
                    reader.Close();
            }
        }

        /// <summary>
        /// Add nil attribute to node that indicates no data exists
        /// </summary>
        /// <returns>True if attribute added, otherwise false</returns>
        public bool AddNilAttribute(ParticleTreeNode node)
        {
            bool retVal = false;

            // Only element particles can be nil. The method still returns true when the particle
            // is an element but its document node is not an XmlElement and nothing is set.
            if (node.SchemaParticle is Schema.XmlSchemaElement) {

                var xElem = node.DocumentNode as Xml.XmlElement;
                var att = CreateAttribute(XsiPrefix, NilAttribute, XsiUri);
                att.InnerText = "true";

                if (xElem != null)
                    xElem.SetAttributeNode(att);

                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Duplicate schema never appears to be an issue, but is here as a fudge to remove it if the case
        /// </summary>
        /// <param name="set">XML schema set to search for duplicates</param>
        private void RemoveDuplicateSchemas(Schema.XmlSchemaSet set)
        {
            var removeAt = new List<Schema.XmlSchema>();

            // Any schema in the incoming set whose target namespace is already in the document's
            // Schemas is removed, so Schemas.Add does not see the same namespace twice. Schemas
            // without a target namespace share the absent namespace.
            foreach (Schema.XmlSchema schema in set.Schemas())
                foreach (Schema.XmlSchema existing in Schemas.Schemas())
                    if (string.Equals(schema.TargetNamespace, existing.TargetNamespace)) {
                        removeAt.Add(schema);
                        break;
                    }

            foreach (var schema in removeAt)
                set.Remove(schema);
        }

        /// <summary>
        /// Find the an element from the inferred root for the desired 'ancestor' element
        /// </summary>
        /// <returns>True if found, false otherwise</returns>
        public bool FindParticleFromRoot(Xml.XmlQualifiedName fullyQualifiedName, out ParticleTreeNode rootNode)
        {
            bool rootFound = false;

            rootNode = new ParticleTreeNode();

            foreach (Schema.XmlSchema schema in Schemas.Schemas()) {

                rootFound = TraverseParticle(true, DocumentRootParticle, fullyQualifiedName, rootNode, out _);
                if (rootFound)
                    break;
            }

            return rootFound;
        }

        /// <summary>
        /// Find the desired root particle from the namespace URI and the int value
        /// </summary>
        /// <param name="rootName">xml name of the root element relevant to (possibly) it's URI</param>
        /// <param name="uri">URI of the root</param>
        /// <returns></returns>
        private bool FindRootParticleFromUri(Xml.XmlQualifiedName rootName, string uri, out ParticleTreeNode rootNode)
        {
            Schema.XmlSchema searchSchema = null;

            foreach (Schema.XmlSchema schema in Schemas.Schemas()) {

                // A schema without a target namespace is found by an empty URI.
                if ((schema.TargetNamespace ?? string.Empty).Equals(uri)) {

                    searchSchema = schema;
                    break;
                }
            }

            return FindParticleGivenSchema(searchSchema, rootName, out rootNode);
        }

        /// <summary>
        /// Find the document root particle from a qualified name (namespace:root) and return it via out
        /// </summary>
        /// <param name="rootName">qualified name of root</param>
        private bool FindRootParticleFromName(Xml.XmlQualifiedName rootName, out ParticleTreeNode? rootNode)
        {
            Schema.XmlSchema? searchSchema = null;

            // An element with no namespace is matched to a schema without a target namespace.
            // Otherwise the first schema whose target namespace equals the root's namespace is
            // used.
            foreach (Schema.XmlSchema schema in Schemas.Schemas())
                if (schema.TargetNamespace == null && rootName.Namespace.Equals(string.Empty) || schema.TargetNamespace != null && schema.TargetNamespace.Equals(rootName.Namespace)) {
                    searchSchema = schema;
                    break;
                }

            return FindParticleGivenSchema(searchSchema, rootName, out rootNode);
        }

        private bool FindParticleGivenSchema(Schema.XmlSchema? searchSchema, Xml.XmlQualifiedName rootName, out ParticleTreeNode? rootNode)
        {
            bool found = false;
            rootNode = null;

            if (searchSchema != null) {

                foreach (System.Collections.DictionaryEntry item in searchSchema.Elements) {

                    var schemaEl = item.Value as Schema.XmlSchemaElement;
                    if (schemaEl != null && schemaEl.QualifiedName == rootName) {
                        rootNode = new ParticleTreeNode();
                        rootNode.SchemaParticle = schemaEl;
                        found = true;
                        break;
                    }
                }

                // Global attributes are matched by local name only, ignoring namespace.
                if (!found)

                    foreach (System.Collections.DictionaryEntry item in searchSchema.Attributes) {

                        var att = item.Value as Schema.XmlSchemaAttribute;
                        if (att != null && att.Name.Equals(rootName.Name)) {
                            rootNode = new ParticleTreeNode();
                            rootNode.SchemaParticle = att;
                            found = true;
                            break;
                        }
                    }
            }

            return found;
        }

        /// <summary>
        /// Locates a particle in relation to it's parent context, rather than from the root of the schema
        /// </summary>
        /// <param name="fullyQualifiedName">fully qualified name of item to search</param>
        /// <param name="parentContext">the parent relative to the item</param>
        /// <param name="rootNode">root node particle for the new desired context</param>
        /// <returns>True if root context found, false otherwise</returns>
        private bool FindParticleFromExisting(Xml.XmlQualifiedName fullyQualifiedName, ParticleTreeNode parentContext,
                                              out ParticleTreeNode rootNode)
        {
            rootNode = new ParticleTreeNode();

            return TraverseParticle(false, parentContext.SchemaParticle as Schema.XmlSchemaParticle, fullyQualifiedName, rootNode, out _);
        }

        /// <summary>
        /// Insert a new node into document based on schema-particle in context with current location or schema-tree
        /// </summary>
        /// <param name="rootContext">particle root context which contains XmlElement root of current xml document</param>
        /// <param name="currentNode">node to be inserted into document</param>
        /// <returns>True if element is inserted in document</returns>
        private bool InsertNodeInDocument(ParticleTreeNode rootContext, ParticleTreeNode currentNode)
        {
            // Places currentNode.DocumentNode under its parent's document node according to the
            // schema. Children of an element particle are appended, and attributes are set. A
            // child of an empty compositor parent is appended. A repeated element goes after its
            // last existing sibling. Anything else is placed before the first existing sibling
            // that the schema orders after it, or appended if none exists.
            bool inserted = false;

            //just see if we can simply add the node to the end of the child_nodes collection of the document...full steam ahead :)

            if (currentNode.ParentNode.SchemaParticle is Schema.XmlSchemaElement) {

                // IsAppendedParent is set only by JoinNodeGivenParticle, for nodes grafted in
                // through a wildcard. Those are appended without any ordering lookup.
                if (currentNode.IsAppendedParent && currentNode.SchemaParticle is Schema.XmlSchemaElement) {

                    currentNode.ParentNode.DocumentNode.AppendChild(currentNode.DocumentNode);
                    inserted = true;
                }

                else {

                    var parentElem = currentNode.ParentNode.DocumentNode as Xml.XmlElement;

                    var att = currentNode.DocumentNode as Xml.XmlAttribute;
                    if (att != null) {

                        if (parentElem != null)
                            parentElem.SetAttributeNode(att);
                        inserted = true;
                    }
                }
            }

            else if (!currentNode.ParentNode.DocumentNode.HasChildNodes) {

                currentNode.ParentNode.DocumentNode.AppendChild(currentNode.DocumentNode);
                inserted = true;
            }

            else {

                var xPath = CreateXPathToParticle(rootContext.SchemaParticle as Schema.XmlSchemaParticle, currentNode);

                // Only the instances under this parent count; the path also matches those under
                // other instances of a repeated parent.
                List<Xml.XmlNode>? existingNodes = rootContext.DocumentNode.SelectNodes(xPath, nsMgr)?.Cast<Xml.XmlNode>()
                    .Where(n => n.ParentNode == currentNode.ParentNode.DocumentNode).ToList();

                // In an xs:all group each element may occur at most once, so a second instance is
                // rejected.
                if (existingNodes != null && existingNodes.Count > 0 && currentNode.ParentNode.SchemaParticle is Schema.XmlSchemaAll)
                    throw new EapXmlDocumentException(MaxOccurrenceViolation);

                //XSD element has been repeated, insert after the last repetition

                var elem = currentNode.SchemaParticle as Schema.XmlSchemaElement;
                // Inserting after the last repetition keeps repeated elements contiguous. Once
                // MaxOccurs is reached, control falls through to the schema-order insertion below
                // instead of failing here. For example, with MaxOccurs=3 and 2 existing nodes, the
                // new node goes after the second.
                if (elem != null && existingNodes != null && existingNodes.Count > 0 && elem.MaxOccurs > existingNodes.Count ) {
                    currentNode.ParentNode.DocumentNode.InsertAfter(currentNode.DocumentNode, existingNodes[existingNodes.Count - 1]);
                    inserted = true;
                }
            }

            //now insert into document but the node to be added belongs before an existing element...so find it

            if (!inserted) {

                // ReSharper disable once UnusedVariable
                if (!FindInsertionPointInDocument(currentNode, currentNode.ParentNode, currentNode.DocumentNode, out var nodeToInsertBefore))
                    currentNode.ParentNode.DocumentNode.AppendChild(currentNode.DocumentNode);

                else
                    currentNode.ParentNode.DocumentNode.InsertBefore(currentNode.DocumentNode, nodeToInsertBefore);

                inserted = true;
            }

            return inserted;
        }

        /// <summary>
        /// Given a new node, find the insertion point in the DOM according to schema
        /// </summary>
        /// <param name="addNode">source node to insert</param>
        /// <param name="partNode">source to check later sibling of</param>
        /// <param name="newNode">node to be added to dom</param>
        /// <param name="insertNode">out param node before which to insert the new node</param>
        /// <returns>True if an element in the DOM must be named before the new element added is named</returns>
        private bool FindInsertionPointInDocument(ParticleTreeNode addNode, ParticleTreeNode partNode, Xml.XmlNode newNode, out Xml.XmlNode? insertNode)
        {
            // Finds the first existing child of addNode's parent whose schema index within
            // partNode's compositor is greater than newNode's index. If none is found, it retries
            // with the enclosing compositor. The recursion ends with false once it reaches an
            // element, attribute or schema particle.
            bool insertionFound = false;
            insertNode = null;

            if (partNode.SchemaParticle is Schema.XmlSchema || partNode.SchemaParticle is Schema.XmlSchemaElement || partNode.SchemaParticle is Schema.XmlSchemaAttribute)
                return false;

            var part = partNode.SchemaParticle as Schema.XmlSchemaParticle;

            var items = GetItemsForParticle(part);
            if (items == null)
                throw new EapXmlDocumentException(UnknownElement);

            // An index of -1 means newNode is not in this compositor, which is an error rather
            // than a cue to climb a level.
            int foundIndex = FindIndexInSchema(items, newNode);
            if (foundIndex == -1)
                throw new EapXmlDocumentException(UnknownElement);

            for (int iter = 0; iter < addNode.ParentNode.DocumentNode.ChildNodes.Count; iter++) {

                var compareToNode = addNode.ParentNode.DocumentNode.ChildNodes[iter];
                // Non-element children such as text or comments get -1, so they are never chosen
                // as the insertion point.
                var compareToIndex = FindIndexInSchema(items, compareToNode);

                if (compareToIndex > foundIndex) {

                    insertionFound = true;
                    insertNode = compareToNode;

                    // Any later sibling under a choice means a second alternative would be
                    // present, which the schema forbids.
                    if (partNode.SchemaParticle is Schema.XmlSchemaChoice)
                        throw new EapXmlDocumentException(MultipleItemsInsertedForChoice);

                    break;
                }
            }

            //if no insertion point found in dom...go back a level and find important updateNode there

            if (!insertionFound)
                insertionFound = FindInsertionPointInDocument(addNode, partNode.ParentNode, newNode, out insertNode);

            return insertionFound;
        }

        /// <summary>
        /// Add namespaces found in document root element to node list manager
        /// </summary>
        private void CreateNamespacesFromHeader()
        {
            // Registers each prefixed xmlns declaration on the root, but only when the root
            // element name itself is prefixed. Invalid URIs raise through the Uri constructor and
            // are rethrown as EapXmlDocumentException. A plain xmlns attribute (no colon) does not
            // split into two parts and is skipped.
            char[] colon = ":".ToCharArray();

            try {
                if (DocumentElement != null)
                    if (DocumentElement?.Name.IndexOf(colon[0]) != -1)

                        foreach (Xml.XmlAttribute att in DocumentElement.Attributes)
                            if (att.Name.StartsWith(XmlNSPrefix)) {

                                var parseName = att.Name.Split(colon);
                                if (parseName.Length == 2 && !nsMgr.HasNamespace(parseName[1])) {

                                    new Uri(att.InnerText);
                                    nsMgr.AddNamespace(parseName[1], att.InnerText);
                                }
                            }
            }

            catch (ArgumentOutOfRangeException ex) {
                throw new EapXmlDocumentException(ex.Message, ex);
            }

            catch (NullReferenceException ex) {
                throw new EapXmlDocumentException(ex.Message, ex);
            }

            catch (ArgumentNullException ex) {
                throw new EapXmlDocumentException(ex.Message, ex);
            }

            catch (UriFormatException ex) {
                throw new EapXmlDocumentException(ex.Message, ex);
            }

            catch (ArgumentException ex) {
                throw new EapXmlDocumentException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Grabs the items from any schema derived particle i.e. sequence, all, group reference, choice etc
        /// </summary>
        /// <param name="part">particle to get collection from</param>
        /// <returns>collection of particle items</returns>
        private Schema.XmlSchemaObjectCollection GetItemsForParticle(Schema.XmlSchemaParticle part)
        {
            Schema.XmlSchemaObjectCollection items = null;

            var grpRef = part as Schema.XmlSchemaGroupRef;
            if (grpRef != null) {

                var grp = ResolveGroupReference(grpRef.RefName);
                if (grp != null)
                    part = grp.Particle;
            }

            if (part is Schema.XmlSchemaGroupBase)
                items = (part as Schema.XmlSchemaGroupBase).Items;

            return items;
        }
        /// <summary>
        /// Converts a namespace URI to its registered prefix. A name whose namespace is not an
        /// absolute URI gets an empty namespace part, so only the local name remains.
        /// </summary>
        private Xml.XmlQualifiedName GetQualifiedNamePrefix(Xml.XmlQualifiedName name)
        {
            var ns = string.Empty;

            if (Uri.IsWellFormedUriString(name.Namespace, UriKind.Absolute))
                ns = nsMgr.LookupPrefix(name.Namespace);

            return new Xml.XmlQualifiedName(name.Name, ns);
        }

        /// <summary>
        /// Converts a prefix in the namespace slot back to its URI. A name that is empty or already
        /// holds an absolute URI is returned unchanged.
        /// </summary>
        private Xml.XmlQualifiedName GetQualifiedNameUri(Xml.XmlQualifiedName name)
        {
            Xml.XmlQualifiedName newName;

            if (string.IsNullOrEmpty(name.Namespace))
                return name;

            if (Uri.IsWellFormedUriString(name.Namespace, UriKind.Absolute))
                newName = name;

            else {
                var uri = nsMgr.LookupNamespace(name.Namespace);
                newName = new Xml.XmlQualifiedName(name.Name, uri);
            }

            return newName;
        }

        /// <summary>
        /// xml document validation handler, throws exception if error
        /// </summary>
        /// <param name="sender">view sender requesting validation</param>
        /// <param name="e">arguments from the requesting view</param>
        public static void DocValidationHandler(object sender, Schema.ValidationEventArgs e)
        {
            throw new EapXmlDocumentException(e.Exception.Message, e.Exception);
        }

        /// <summary>
        /// Get an XDocument linq document from the xml document
        /// </summary>
        public XmlLinq.XDocument ToXDocument
        {
            get { return XmlLinq.XDocument.Load(new Xml.XmlNodeReader(this)); }
        }

        protected void SetDefaultNamespace(Schema.XmlSchemaSet schemas, out string? defaultUri)
        {
            defaultNsPrefix = null;
            defaultUri = null;

            // Only the first schema in the document's Schemas is consulted. The schemas parameter
            // is not read.
            foreach (Schema.XmlSchema schema in Schemas.Schemas()) {

                GetDefNsFromSchema(schema, out defaultNsPrefix, out defaultUri);
                break;

            }
        }

        /// <summary>
        /// Using the schema local set with includes/uses resolved, get the default namespace to be used
        /// </summary>
        public bool GetDefaultNamespaceUsingSchemas(Schema.XmlSchemaSet schemas, out string? defNs, out string? defaultUri)
        {
            bool found = false;
            defNs = null;
            defaultUri = null;

            // Only the first schema in the set decides the default namespace.
            foreach (Schema.XmlSchema schema in schemas.Schemas()) {

                found = GetDefNsFromSchema(schema, out defNs, out defaultUri);
                break;
            }

            return found;
        }

        /// <summary>
        /// The target namespace becomes the default only when either form default is qualified.
        /// Otherwise names are unqualified and no default applies.
        /// </summary>
        protected bool GetDefNsFromSchema(Schema.XmlSchema schema, out string? defNs, out string? defUri)
        {
            bool found;

            if (schema.ElementFormDefault == Schema.XmlSchemaForm.Qualified || schema.AttributeFormDefault == Schema.XmlSchemaForm.Qualified) {

                defNs = nsMgr.LookupPrefix(schema.TargetNamespace);
                defUri = schema.TargetNamespace;
                found = true;
            }

            else {
                defNs = null;
                defUri = null;
                found = false;
            }

            return found;
        }
        /// <summary>
        /// Places new xml declaration with XmlSchema based on passed parameter that specifies compiled as resource
        /// </summary>
        /// <param name="rootElementName">root element for document</param>
        /// <param name="schemaStrings">schema defining the document</param>
        public virtual void LoadEmptyDocument(string rootElementName, params string[] schemaStrings)
        {
            IO.StringReader[] schemaData = new IO.StringReader[schemaStrings.Length];
            Schema.XmlSchemaSet? schemaSet = null;

            try {

                for (int i = 0; i < schemaStrings.Length; i++)
                    schemaData[i] = new IO.StringReader(schemaStrings[i]);

                schemaSet = LoadAndCompileSchemaSet(out _, out _, schemaData);
            }

            catch (System.Exception ex) when (EapXml.HandledDocumentException(ex)) {
            }

            finally {

                foreach (var d in schemaData)
                    d?.Close();
            }

            AddSchemaSetAndRootElement(schemaSet, rootElementName);
        }

        public virtual void LoadEmptyDocument(object caller, string rootElementName, string schemaFile)
        {
            Schema.XmlSchemaSet? schemaSet = null;
            EapXmlStream schemaData = null;

            try {

                schemaData = EapXml.GetResourceStream(caller, schemaFile);
                schemaSet = LoadAndCompileSchemaSet(out _, out _, schemaData);
            }

            catch (System.Exception ex) when (EapXml.HandledDocumentException(ex)) {
            }

            finally {
                schemaData?.Close();
            }

            AddSchemaSetAndRootElement(schemaSet, rootElementName);
        }

        /// <summary>
        /// The declaration is inserted before the current DocumentElement, which is null for an
        /// empty document, so it ends up first. The xsi namespace is declared on the root so that
        /// AddNilAttribute can use the xsi prefix.
        /// </summary>
        private void AddSchemaSetAndRootElement(Schema.XmlSchemaSet schemaSet, string rootElementName)
        {
            Schemas.Add(schemaSet);
            AddNamespacesToNametable(Schemas);

            SetDefaultNamespace(schemaSet, out var defUri);

            var documentType = CreateXmlDeclaration("1.0", "UTF-8", null);
            var documentRoot = DocumentElement;

            this.InsertBefore(documentType, documentRoot);
            CreateDocumentRootElement(defaultNsPrefix, rootElementName, defUri);

            NsMgr.AddNamespace(XsiPrefix, XsiUri);
            var att = CreateAttribute(XmlNSPrefix + ":" + XsiPrefix);
            att.InnerText = XsiUri;

            if (DocumentElement != null)
                DocumentElement.SetAttributeNode(att);
        }

        private void CreateDocumentRootElement(string? prefix, string name, string? uri)
        {
            var rootQName = new Xml.XmlQualifiedName(name, uri);

            FindRootParticleFromName(rootQName, out var rootParticle);
            if (rootParticle?.SchemaParticle is Schema.XmlSchemaElement) {

                rootParticle.DocumentNode = CreateElement(prefix, name, uri);
                this.AppendChild(rootParticle.DocumentNode);

                documentRootContext = rootParticle;
            }

            else
                throw new EapXmlDocumentException("Root element is not valid for schema");
        }

        public void IntegrateSchemaIntoSet(object caller, string schemaFileName, string? elementName, out string? defNs, out string? defUri)
        {
            Schema.XmlSchemaSet? schemaSetRetVal = null;
            EapXmlStream schemaData = null;

            defNs = null;
            defUri = null;

            try {

                schemaData = EapXml.GetResourceStream(caller, schemaFileName);
                schemaSetRetVal = LoadAndCompileSchemaSet(out defNs, out defUri, schemaData);
            }

            catch (System.Exception ex) when (EapXml.HandledDocumentException(ex)) {
            }

            finally {
                schemaData?.Close();
            }

            if (schemaSetRetVal != null && schemaSetRetVal.Schemas().Count > 0)
                Schemas.Add(schemaSetRetVal);

            if (!string.IsNullOrEmpty(elementName)) {
                var name = new Xml.XmlQualifiedName(elementName, defNs);
                AddPrefixToRoot(name);
            }
        }

        private void AddNamespacesToNametable(Schema.XmlSchemaSet schemas)
        {
            foreach (Schema.XmlSchema schema in schemas.Schemas())
                foreach (Xml.XmlQualifiedName item in schema.Namespaces.ToArray()) {

                    if (!nsMgr.HasNamespace(item.Name))
                        nsMgr.AddNamespace(item.Name, item.Namespace);
                }
        }

        /// <summary>
        /// Determine if node to be written is already in document, in which case if we're trying to insert a repeated node, the insert location is based on the
        /// last repeated node located rather than where the parent resides within the document xml
        /// </summary>
        /// <param name="partNode">node to check existing in DOM</param>
        /// <returns>true if node exists in DOM, false otherwise</returns>

        private bool NodeExistsInDocument(ParticleTreeNode partNode)
        {
            bool retVal;
            string insertPoint = CreateXPathToParticle(DocumentRootParticle, partNode);

            Xml.XmlNodeList? lastInsert = DocumentElement?.SelectNodes(insertPoint, nsMgr);

            if (lastInsert != null && lastInsert.Count > 0) {
                retVal = true;
                Xml.XmlNode lastNode = lastInsert[lastInsert.Count - 1];
                partNode.DocumentNode = lastNode;
            }

            else
                retVal = false;

            return retVal;
        }

        /// <summary>
        /// Build contiguous set of elements from root to current point being added to xml document, where nodes adhere to the schema
        /// </summary>
        /// <param name="rootContext">root particle context of the xml document</param>
        /// <param name="partNode">current point in phantom tree construction of document</param>
        /// <returns>True if success, false otherwise</returns>
        private bool CreateNodeInDocument(ParticleTreeNode rootContext, ParticleTreeNode partNode)
        {
            // Ensures that every element and attribute on the chain from the root context down to
            // partNode exists in the document. It reuses an existing node found by XPath,
            // otherwise it creates the parents first (recursively) and then this node. Compositor
            // nodes (sequence, choice, all, group) get no document node of their own and share
            // their parent's element.
            bool success = false;

            if (partNode.SchemaParticle is Schema.XmlSchemaElement || partNode.SchemaParticle is Schema.XmlSchemaAttribute) {

                // An existing node at the schema path is reused rather than duplicated. The
                // returned flag stays false in that case, so a caller adding a node that already
                // exists sees false.
                string xPath = CreateXPathToParticle(rootContext.SchemaParticle as Schema.XmlSchemaParticle, partNode);

                var nd = rootContext.DocumentNode.SelectSingleNode(xPath, nsMgr);
                if (nd != null)
                    partNode.DocumentNode = nd;

                else {

                    // ReSharper disable once TailRecursiveCall
                    success = CreateNodeInDocument(rootContext, partNode.ParentNode);

                    Xml.XmlQualifiedName? prefixName = null;

                    if (partNode.SchemaParticle is Schema.XmlSchemaElement) {

                        var elem = partNode.SchemaParticle as Schema.XmlSchemaElement;
                        prefixName = GetQualifiedNamePrefix(elem.QualifiedName);
                        partNode.DocumentNode = CreateElement(prefixName.ToString(), elem.QualifiedName.Namespace);
                    }

                    else if (partNode.SchemaParticle is Schema.XmlSchemaAttribute) {

                        var att = (Schema.XmlSchemaAttribute)partNode.SchemaParticle;
                        prefixName = GetQualifiedNamePrefix(att.QualifiedName);
                        partNode.DocumentNode = CreateAttribute(prefixName.ToString(), att.QualifiedName.Namespace);
                    }

                    // Creating a prefixed node requires that prefix to be declared on the root so
                    // the serialized document stays namespace-valid.
                    AddPrefixToRoot(prefixName);
                    success = InsertNodeInDocument(rootContext, partNode);
                }
            }
            else {

                success = CreateNodeInDocument(rootContext, partNode.ParentNode);
                // Compositors share the element of their nearest element ancestor, which lets a
                // child find its document parent through ParentNode.DocumentNode.
                partNode.DocumentNode = partNode.ParentNode.DocumentNode;
            }

            return success;
        }

        /// <summary>
        /// Create xpath query to root, since element requested as to be in document created against the information
        /// available in the schema
        /// </summary>
        /// <param name="rootParticle">root to traverse until reaching'</param>
        /// <param name="leafContext">lowest level of the xml doc</param>
        /// <returns>xpath query</returns>
        private string CreateXPathToParticle(Schema.XmlSchemaParticle rootParticle, ParticleTreeNode leafContext)
        {
            // Builds an XPath by climbing from leafContext toward rootParticle, prefixing each
            // element name with "/" and using the nsMgr prefixes. When rootParticle is not the
            // document root, the root step becomes "." so the path is relative to rootParticle's
            // node. Example: leaf b under a under document root r gives "/p:r/p:a/p:b". Relative
            // to a, it gives "./p:b".
            var xPathElement = string.Empty;
            bool foundRoot = false;

            for (var iter = leafContext; !foundRoot && iter != null; iter = iter.ParentNode) {

                if (iter.SchemaParticle is Schema.XmlSchemaElement) {

                    var elem = iter.SchemaParticle as Schema.XmlSchemaElement;
                    if (elem != null) {

                        if (iter.SchemaParticle.Equals(rootParticle))
                            foundRoot = true;

                        if (foundRoot && !rootParticle.Equals(DocumentRootParticle))
                            xPathElement = "." + xPathElement;
                        else {
                            var prefixName = GetQualifiedNamePrefix(elem.QualifiedName);
                            xPathElement = "/" + prefixName + xPathElement;
                        }
                    }
                }

                else {
                    var att = iter.SchemaParticle as Schema.XmlSchemaAttribute;
                    if (att != null) {
                        var prefixName = GetQualifiedNamePrefix(att.QualifiedName);
                        // An attribute replaces whatever had been built so far. Attributes are
                        // only ever leaves, so this is the first step taken.
                        xPathElement = "/@" + prefixName;
                    }
                }
            }
            return xPathElement;
        }

        public List<string> EnumInSchema(Xml.XmlQualifiedName name)
        {
            var set = new List<string>();

            foreach (Schema.XmlSchema schema in Schemas.Schemas()) {

                var typ = GetSchemaType(schema, name);
                var simpleTyp = typ as Schema.XmlSchemaSimpleType;

                if (simpleTyp != null) {

                    var restrictions = simpleTyp.Content as Schema.XmlSchemaSimpleTypeRestriction;

                    if (restrictions != null)
                        foreach (var obj in restrictions.Facets) {

                            var facet = obj as Schema.XmlSchemaEnumerationFacet;

                            if (facet != null)
                                set.Add(facet.Value);
                        }
                }
            }

            return set;
        }

        private Schema.XmlSchemaType GetSchemaType(Schema.XmlSchema schema, Xml.XmlQualifiedName name)
        {
            Schema.XmlSchemaType schemaType = schema.SchemaTypes[name] as Schema.XmlSchemaType;

            // If there is no exact qualified-name match, the first type with the same local name
            // in any namespace is taken. After that, included schemas are searched recursively.
            if (schemaType == null)
                foreach (Schema.XmlSchemaType enumType in schema.SchemaTypes.Values)
                    if (enumType.Name.Equals(name.Name)) {
                        schemaType = enumType;
                        break;
                    }

            if (schemaType != null) return schemaType;

            foreach (var obj in schema.Includes) {

                var include = obj as Schema.XmlSchemaInclude;
                if (include != null) {

                    schemaType = GetSchemaType(include.Schema, name);
                    if (schemaType != null)
                        return schemaType;
                }
            }

            return null;
        }

        /// <summary>
        /// Given a node that must occur in schema, find it and return the index it was found at
        /// </summary>
        /// <param name="items">collection of schema particles to search</param>
        /// <param name="node">node to find in collection</param>
        /// <returns>index found at, -1 if not found</returns>
        private int FindIndexInSchema(Schema.XmlSchemaObjectCollection items, Xml.XmlNode node)
        {
            // Returns the position of node's element within items, using a deep search so that an
            // element nested inside a group or sub-compositor item counts at that item's index.
            // Returns -1 for non-elements or unmatched names.
            var newPart = new ParticleTreeNode();
            bool searchSuccess = false;
            int retVal = -1;
            var elem = node as Xml.XmlElement;
            if (node == null)
                throw new EapXmlDocumentException(NodeNotXmlElement);

            if (elem != null) {
                var qName = new Xml.XmlQualifiedName(elem.LocalName, elem.NamespaceURI);

                foreach (Schema.XmlSchemaObject search in items) {

                    var searchParticle = (Schema.XmlSchemaParticle)search;
                    retVal++;

                    searchSuccess = TraverseParticle(true, searchParticle, qName, newPart, out _);

                    if (searchSuccess)
                        break;
                }
            }

            if (!searchSuccess)
                retVal = -1;

            return retVal;
        }

        /// <summary>
        /// Adds node to document using an unqualified (prefixless) name
        /// </summary>
        /// <param name="elementName">name of node to add</param>
        /// <param name="nodeParticle">default xmldocument node, as created via xmldoc.CreateElement or EapXmlDoc.CreateEapNode</param>
        /// <returns>true if added, false otherwise</returns>
        public bool AddNodeToDoc(string elementName, out ParticleTreeNode nodeParticle)
        {
            // DefaultPrefix goes into the namespace slot. GetQualifiedNameUri later maps it back
            // to the URI through nsMgr.
            var elemName = new Xml.XmlQualifiedName(elementName, DefaultPrefix);
            return AddNodeToDoc(elemName, out nodeParticle);
        }

        /// <summary>
        /// Add node into  document object-model
        /// </summary>
        /// <param name="nodeName">name of node to add</param>
        /// <param name="newContext">created node particle via EapXmlDoc.CreateEapNode</param>
        /// <returns>true if added, false otherwise</returns>
        public bool AddNodeToDoc(Xml.XmlQualifiedName nodeName, out ParticleTreeNode newContext)
        {
            // Adds nodeName at its schema position anywhere under the document root. If the
            // element already exists, the new one is created as a repetition after the last
            // existing instance.
            bool success = false;

            Xml.XmlQualifiedName fullName = GetQualifiedNameUri(nodeName);
            newContext = null;

            FindParticleFromRoot(fullName, out var node);

            if (node.SchemaParticle != null) {

                // NodeExistsInDocument also sets node.DocumentNode to the last existing instance.
                // AddRepeatedElement relies on that to copy its name and namespace.
                if (NodeExistsInDocument(node)) {

                    // Parents must exist before the repetition is inserted. Only the repetition's
                    // result is returned.
                    success = CreateNodeInDocument(DocumentRootContext, node.ParentNode);
                    success = AddRepeatedElement(node, out newContext);
                }

                else {

                    success = CreateNodeInDocument(DocumentRootContext, node);
                    newContext = node;
                }
            }

            return success;
        }

        /// <summary>
        /// Adds node and value into object-model, if node with value exists, new node with value added in place of first,
        /// similar to adding a repetition
        /// </summary>
        /// <param name="nm">name of node to add</param>
        /// <param name="value">value of node to add</param>
        /// <returns>true if added, false otherwise</returns>
        public bool AddNodeValueToDoc(Xml.XmlQualifiedName nm, string value)
        {
            bool success = AddNodeToDoc(nm, out var contextNode);
            if (success)
                contextNode.DocumentNode.InnerText = value;

            return success;
        }

        /// <summary>
        /// Adds node and value into object-model, if node with value exists, new node with value added in place of first,
        /// similar to adding a repetition
        /// </summary>
        /// <param name="elementName">name of node to add</param>
        /// <param name="value">value of node to add</param>
        /// <returns>true if added, false otherwise</returns>
        public bool AddNodeValueToDoc(string elementName, string value)
        {
            bool success = AddNodeToDoc(elementName, out var contextNode);
            if (success)
                contextNode.DocumentNode.InnerText = value;

            return success;
        }

        public bool AddRepeatedElement(ParticleTreeNode elemToRepeat, out ParticleTreeNode newElementContext)
        {
            // The copy keeps elemToRepeat's parent chain, so the repetition is inserted beside the
            // original.
            newElementContext = new ParticleTreeNode(elemToRepeat);
            newElementContext.DocumentNode = CreateElement(elemToRepeat.DocumentNode.Prefix, elemToRepeat.DocumentNode.LocalName, elemToRepeat.DocumentNode.NamespaceURI);

            return InsertNodeInDocument(newElementContext.ParentNode, newElementContext);
        }

        /// <summary>
        /// Add node into object model using specified insert reference point
        /// </summary>
        /// <param name="name">xml name of </param>
        /// <param name="insertionPoint">insert reference point to place new node in document</param>
        /// <param name="value">value to equate to attribute or element</param>
        /// <returns>true if success</returns>
        public bool InsertNodeValue(string name, ParticleTreeNode insertionPoint, string value)
        {
            var elemName = new Xml.XmlQualifiedName(name, DefaultPrefix);
            bool success = InsertNode(elemName, insertionPoint, out var insertedNode);

            if (success)
                insertedNode.DocumentNode.InnerText = value;

            return success;
        }

        public bool InsertNodeValue(Xml.XmlQualifiedName nm, ParticleTreeNode insertionPoint, string value)
        {
            bool success = InsertNode(nm, insertionPoint, out var contextNode);

            if (success)
                contextNode.DocumentNode.InnerText = value;

            return success;
        }

        /// <summary>
        /// Adds nodeName beneath an existing insertionPoint instead of at the first match found
        /// from the document root. This lets children go under a particular repetition of a
        /// repeated element.
        /// </summary>
        public bool InsertNode(Xml.XmlQualifiedName nodeName, ParticleTreeNode insertionPoint, out ParticleTreeNode contextNode)
        {
            bool success = false;

            Xml.XmlQualifiedName fullName = GetQualifiedNameUri(nodeName);
            contextNode = null;

            var found = FindParticleFromExisting(fullName, insertionPoint, out var node);

            if (found && node.SchemaParticle != null) {

                var insertionElement = insertionPoint.SchemaParticle as Schema.XmlSchemaElement;
                // The search yields a fresh schema chain that has no document nodes. Re-parenting
                // at the ancestor with insertionPoint's name attaches the chain to the existing
                // document node, so creation stops there instead of matching the first occurrence.
                for (var par = node; par.ParentNode != null; par = par.ParentNode) {

                    var parent = par.ParentNode.SchemaParticle as Schema.XmlSchemaElement;
                    if (parent != null && insertionElement != null && parent.QualifiedName.Equals(insertionElement.QualifiedName)) {

                        par.ParentNode = insertionPoint;
                        break;
                    }
                }

                success = CreateNodeInDocument(insertionPoint, node);

                if (success)
                    contextNode = node;
            }

            return success;
        }

        /// <summary>
        /// Same as InsertNode, but if the node already exists beneath insertionPoint and creation
        /// reports false, a duplicate element is added after the existing ones.
        /// </summary>
        public bool InsertNodeForce(Xml.XmlQualifiedName nodeName, ParticleTreeNode insertionPoint, out ParticleTreeNode contextNode)
        {
            bool success = false;

            Xml.XmlQualifiedName fullName = GetQualifiedNameUri(nodeName);
            contextNode = null;

            var found = FindParticleFromExisting(fullName, insertionPoint, out var node);

            if (found && node.SchemaParticle != null) {

                var insertionElement = insertionPoint.SchemaParticle as Schema.XmlSchemaElement;
                for (var par = node; par.ParentNode != null; par = par.ParentNode) {

                    var parent = par.ParentNode.SchemaParticle as Schema.XmlSchemaElement;
                    if (parent != null && insertionElement != null && parent.QualifiedName.Equals(insertionElement.QualifiedName)) {

                        par.ParentNode = insertionPoint;
                        break;
                    }
                }

                success = CreateNodeInDocument(insertionPoint, node);

                if (success)
                    contextNode = node;

                else
                    /////////////FORCE INSERT
                    if (NodeExistsInDocument(node)) {

                        success = CreateNodeInDocument(insertionPoint, node.ParentNode);

                        // NodeExistsInDocument pointed node.DocumentNode at the last existing
                        // instance. The duplicate copies its name and then replaces it.
                        var dupe = CreateElement(node.DocumentNode.Prefix, node.DocumentNode.LocalName, node.DocumentNode.NamespaceURI);
                        node.DocumentNode = dupe;
                        success = InsertNodeInDocument(node.ParentNode, node);

                        contextNode = node;
                    }
            }

            return success;
        }

        /// <summary>
        /// This method is just a stub as of now, because we are assuming we only add nodes to the foot of the xml tree, and it's added above, ergo this method just
        /// returns true, and is left for completeness
        /// </summary>
        /// <param name="joinContext">context to insert node, new context of document now becomes that of joined root</param>
        /// <param name="rootToJoin">root to join with context node</param>
        /// <returns>true if joined</returns>
        public bool JoinNodeToDoc(ParticleTreeNode joinContext, ParticleTreeNode rootToJoin)
        {
            // Walks to the top of the chain. The result is not used, and the method always returns
            // true.
            for (var iter = rootToJoin; iter.ParentNode != null; iter = iter.ParentNode) { }

            return true;
        }

        public bool JoinUnqualifiedNodeToDoc(Xml.XmlQualifiedName nodeName, string nodeUri, ParticleTreeNode insertionContext, out ParticleTreeNode? contextNode)
        {
            var success = FindRootParticleFromUri(nodeName, nodeUri, out var newNodeParticle);

            return JoinNodeGivenParticle(success, insertionContext, newNodeParticle, out contextNode);
        }

        public bool JoinNodeToDoc(Xml.XmlQualifiedName nodeName, ParticleTreeNode insertionContext, out ParticleTreeNode? contextNode)
        {
            Xml.XmlQualifiedName fullName = GetQualifiedNameUri(nodeName);
            var success = FindRootParticleFromName(fullName, out var newNodeParticle);

            return JoinNodeGivenParticle(success, insertionContext, newNodeParticle, out contextNode);
        }

        /// <summary>
        /// Grafts a root element of another schema under insertionContext. This is allowed only
        /// when insertionContext's complex type has a wildcard of the matching kind. The top of the
        /// found chain is attached to insertionContext and then created.
        /// </summary>
        private bool JoinNodeGivenParticle(bool success, ParticleTreeNode insertionContext, ParticleTreeNode newNodeParticle, out ParticleTreeNode? contextNode)
        {
            bool joined = false;
            contextNode = null;

            //just add it, it is incase we have adopted a strange schema, add it in xml, and then if node is present in schema find somewhere to put it, else if it goes after our
            //insertion point it will be added by default above

            if (success && newNodeParticle.SchemaParticle != null) {

                ParticleTreeNode topNode;
                // Climbs to the topmost node of the found chain, its root.
                for (topNode = newNodeParticle; topNode.ParentNode != null; topNode = topNode.ParentNode) { }

                if (AnyNodeAllowedForParticle(insertionContext, topNode)) {

                    topNode.ParentNode = insertionContext;
                    // Makes InsertNodeInDocument append the grafted node directly, because it has
                    // no position in the parent's own content model.
                    newNodeParticle.IsAppendedParent = true;

                    joined = CreateNodeInDocument(DocumentRootContext, newNodeParticle);
                    if (joined)
                        contextNode = newNodeParticle;
                }
            }

            return joined;
        }
        /// <summary>
        /// Determines if prefix is already in root if not prefixed
        /// </summary>
        /// <param name="prefixName">prefix to add</param>
        private void AddPrefixToRoot(Xml.XmlQualifiedName prefixName)
        {
            bool prefixedInRoot = false;

            // The namespace slot here holds a prefix (see GetQualifiedNamePrefix). Empty or
            // absolute-URI values need no declaration.
            if (!prefixName.Namespace.Equals(string.Empty) && !Uri.IsWellFormedUriString(prefixName.Namespace, UriKind.Absolute)) {

                if (DocumentElement != null) {

                    foreach (Xml.XmlAttribute attr in DocumentElement.Attributes) {

                        if (attr.Name.Equals("xmlns:" + prefixName.Namespace)) {
                            prefixedInRoot = true;
                            break;
                        }
                    }
                    if (!prefixedInRoot) {

                        var newPrefix = CreateAttribute("xmlns:" + prefixName.Namespace);
                        newPrefix.InnerText = nsMgr.LookupNamespace(prefixName.Namespace);

                        DocumentElement?.SetAttributeNode(newPrefix);
                    }
                }
            }
        }

        private bool AnyNodeAllowedForParticle(ParticleTreeNode parent, ParticleTreeNode child)
        {
            //やられた and this doesn't mean just anything either, since wildcards only come into play where children to the supplied node are identified via it's valid
            //(albeit similar) parent type, which so long as it is complex, can possibly have a wildcard as one of his children

            bool success = false;
            var parElem = parent.SchemaParticle as Schema.XmlSchemaElement;
            var ct = parElem?.ElementSchemaType as Schema.XmlSchemaComplexType;

            if (ct != null) {

                if (child.SchemaParticle is Schema.XmlSchemaAttribute) {

                    if (ct.AttributeWildcard != null)
                        success = true;
                }

                else if (child.SchemaParticle is Schema.XmlSchemaElement) {

                    // Only xs:any items placed directly in a top-level sequence are recognised.
                    // Wildcards inside choice, all or nested groups do not permit a join.
                    var sequence = ct.Particle as Schema.XmlSchemaSequence;
                    if (sequence != null)

                        foreach (Schema.XmlSchemaObject obj in sequence.Items)
                            if (obj is Schema.XmlSchemaAny) {

                                success = true;
                                break;
                            }
                }
            }

            return success;
        }

        private Schema.XmlSchemaGroup ResolveGroupReference(Xml.XmlQualifiedName groupName)
        {
            Schema.XmlSchemaGroup grp = null;

            foreach (Schema.XmlSchema schema in Schemas.Schemas()) {
                grp = (Schema.XmlSchemaGroup)schema.Groups[groupName];

                if (grp != null)
                    break;
            }

            return grp;
        }

        /// <summary>
        /// Starts the depth count at zero.
        /// </summary>
        private bool TraverseParticle(bool checkRoot, Schema.XmlSchemaParticle particleRoot, Xml.XmlQualifiedName searchName, ParticleTreeNode root, out ParticleTreeNode? toAddTo)
        {
            return TraverseParticle(checkRoot, 0, particleRoot, searchName, root, out toAddTo);
        }

        /// <summary>
        /// Walks the compiled schema particle tree looking for searchName and, on success, returns
        /// through toAddTo the topmost node of a chain of ParticleTreeNodes whose leaf is root.
        /// Each level that matched wraps the chain in a new parent, so the chain mirrors the schema
        /// path from particleRoot down to the match. The walk stops at depth 21, which bounds
        /// recursive or self-referencing content models; a match deeper than that is reported as
        /// not found.
        /// </summary>
        private bool TraverseParticle(bool checkRoot, int depth, Schema.XmlSchemaParticle particleRoot, Xml.XmlQualifiedName searchName, ParticleTreeNode root, out ParticleTreeNode? toAddTo)
        {
            bool foundNode = false;
            toAddTo = null;

            // The limit caps both recursive schemas and legitimately deep content models at 20
            // levels.
            if (depth > 20)
                return false;

            if (particleRoot is Schema.XmlSchemaElement) {

                var schemaElem = particleRoot as Schema.XmlSchemaElement;
                // When checkRoot is false the element itself is never matched, only its attributes
                // and descendants. That is how searches relative to an existing parent avoid
                // matching the parent itself.
                if (schemaElem.QualifiedName == searchName && checkRoot) {

                    foundNode = true;
                    root.SchemaParticle = schemaElem;
                    toAddTo = root;
                }

                else {

                    var complexType = schemaElem.ElementSchemaType as Schema.XmlSchemaComplexType;
                    if (complexType != null) {

                        // Attributes are checked before child content, so an attribute and a child
                        // element with the same qualified name resolve to the attribute.
                        foreach (Schema.XmlSchemaAttribute immediateChild in complexType.AttributeUses.Values)
                            if (immediateChild.QualifiedName == searchName) {

                                foundNode = true;
                                root.SchemaParticle = immediateChild;

                                // For an attribute match the chain is leaf attribute -> owning
                                // element; toAddTo is the owning element's wrapper.
                                var newRootAtt = new ParticleTreeNode(schemaElem);
                                root.ParentNode = newRootAtt;
                                toAddTo = newRootAtt;
                            }

                        if (!foundNode) {

                            foundNode = TraverseParticle(true, depth + 1, complexType.ContentTypeParticle, searchName, root, out toAddTo);
                            if (foundNode) {

                                var newRoot = new ParticleTreeNode(schemaElem);
                                toAddTo.ParentNode = newRoot;
                                toAddTo = newRoot;
                            }
                        }
                    }
                }
            }

            else if (particleRoot is Schema.XmlSchemaGroupRef) {

                var grpRef = particleRoot as Schema.XmlSchemaGroupRef;
                var grp = ResolveGroupReference(grpRef.RefName);

                if (grp != null) {

                    foundNode = TraverseParticle(true, depth + 1, grp.Particle, searchName, root, out toAddTo);

                    if (foundNode) {

                        var newRoot = new ParticleTreeNode(grpRef);
                        toAddTo.ParentNode = newRoot;
                        toAddTo = newRoot;
                    }
                }
            }

            else if (particleRoot is Schema.XmlSchemaGroupBase) {

                var groupBase = particleRoot as Schema.XmlSchemaGroupBase;
                // Items are searched in schema order and the first match wins. For a choice, this
                // means the first alternative that contains the name is used.
                foreach (Schema.XmlSchemaObject schemaObj in groupBase.Items) {

                    var part = (Schema.XmlSchemaParticle)schemaObj;
                    foundNode = TraverseParticle(true, depth + 1, part, searchName, root, out toAddTo);

                    if (foundNode) {

                        var newRoot = new ParticleTreeNode(groupBase);
                        toAddTo.ParentNode = newRoot;
                        toAddTo = newRoot;

                        break;
                    }
                }
            }

            return foundNode;
        }

        /// <summary>
        /// Final access point to retrieve schema-constrained xml value
        /// </summary>
        /// <param name="node">navigator to select from</param>
        /// <param name="path">xpath of the value to select</param>
        /// <returns>value of the selected node, null if not present</returns>
        public string? OptionalNodeValue(XPathNavigator node, string path)
        {
            string? val = null;
            try {

                var nd = node.SelectSingleNode(path, NsMgr);
                if (nd != null)
                    val = nd.Value;
            }

            catch (Xml.XPath.XPathException ex) {
                throw new EapXmlDocumentException(ex.Message, ex);
            }

            catch (NullReferenceException ex) {
                throw new EapXmlDocumentException(ex.Message, ex);
            }

            return val;
        }

        public Xml.XmlNamespaceManager NsMgr
        {
            get { return nsMgr; }
        }

        private ParticleTreeNode DocumentRootContext
        {
            get { return documentRootContext; }
        }

        private Schema.XmlSchemaParticle DocumentRootParticle
        {
            get { return documentRootContext.SchemaParticle as Schema.XmlSchemaParticle; }
        }

        public virtual string DefaultPrefix
        {
            get { return defaultNsPrefix; }
        }

        public ParticleTreeNode RootContext
        {
            get { return documentRootContext; }
        }
    }
}
