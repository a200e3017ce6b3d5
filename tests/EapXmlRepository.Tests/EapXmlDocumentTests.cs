/*
 * Tests EapXmlDocument, which loads XML against XSD schemas and builds documents whose nodes land
 * where the schema allows. Most tests start from an empty Order document built from two inline
 * schemas. OrderSchema has a sequence, a repeated Item, a Card/Cash choice, an enumerated Status,
 * a nillable Note and an Ext with wildcards for other namespaces. TagSchema supplies nodes for
 * those wildcards. Other tests load schemas and XML from a caller's embedded resources, with a
 * PackageDocumentCreator or the test class itself as the caller. Each test asserts the resulting
 * shape, prefix and namespace, or that bad input throws EapXmlDocumentException.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Xunit;

namespace EapXmlRepository.Tests
{
    public class EapXmlDocumentTests
    {
        /// <summary>
        /// Order children are in the sequence Id, Item*, Card-or-Cash, Status, Note, Ext; the
        /// placement tests below rely on this order when they check where added nodes end up. Ext
        /// accepts any element or attribute from another namespace, which is where TagSchema's
        /// nodes can be joined.
        /// </summary>
        private const string OrderSchema = @"<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' xmlns:o='urn:order'
    targetNamespace='urn:order' elementFormDefault='qualified'>
  <xs:element name='Order'>
    <xs:complexType>
      <xs:sequence>
        <xs:element name='Id' type='xs:string'/>
        <xs:element name='Item' minOccurs='0' maxOccurs='unbounded'>
          <xs:complexType>
            <xs:sequence>
              <xs:element name='Name' type='xs:string'/>
              <xs:element name='Qty' type='xs:int' minOccurs='0'/>
            </xs:sequence>
          </xs:complexType>
        </xs:element>
        <xs:choice minOccurs='0'>
          <xs:element name='Card' type='xs:string'/>
          <xs:element name='Cash' type='xs:string'/>
        </xs:choice>
        <xs:element name='Status' type='o:StatusType' minOccurs='0'/>
        <xs:element name='Note' type='xs:string' nillable='true' minOccurs='0'/>
        <xs:element name='Ext' minOccurs='0'>
          <xs:complexType>
            <xs:sequence><xs:any namespace='##other' processContents='lax' minOccurs='0'/></xs:sequence>
            <xs:anyAttribute namespace='##other' processContents='lax'/>
          </xs:complexType>
        </xs:element>
      </xs:sequence>
      <xs:attribute name='Version' type='xs:string'/>
    </xs:complexType>
  </xs:element>
  <xs:simpleType name='StatusType'>
    <xs:restriction base='xs:string'><xs:enumeration value='Open'/><xs:enumeration value='Closed'/></xs:restriction>
  </xs:simpleType>
</xs:schema>";

        /// <summary>
        /// Declares Tag and Mark globally in urn:tag so that they can be joined into the wildcards
        /// of an Order's Ext element.
        /// </summary>
        private const string TagSchema = @"<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' xmlns:t='urn:tag'
    targetNamespace='urn:tag' elementFormDefault='qualified'>
  <xs:element name='Tag' type='xs:string'/>
  <xs:attribute name='Mark' type='xs:string'/>
</xs:schema>";

        /// <summary>
        /// Each caller gets a fresh empty Order root with both schemas loaded, so tests never share
        /// document state.
        /// </summary>
        private static EapXmlDocument EmptyOrder()
        {
            var doc = new EapXmlDocument();
            doc.LoadEmptyDocument("Order", OrderSchema, TagSchema);
            return doc;
        }

        /// <summary>
        /// Uses local names only, so the child-order assertions ignore prefixes; text nodes are
        /// counted too.
        /// </summary>
        private static string[] ChildNames(XmlNode node)
        {
            return node.ChildNodes.Cast<XmlNode>().Select(n => n.LocalName).ToArray();
        }

        [Fact]
        public void LoadAndValidateStrings_LoadsDocumentAgainstItsSchema()
        {
            var doc = new EapXmlDocument();
            doc.LoadAndValidateStrings("<o:Order xmlns:o='urn:order'><o:Id>7</o:Id></o:Order>", OrderSchema);

            Assert.Equal("o", doc.DefaultPrefix);
            // RootContext pairs the root node with its schema declaration, which here is the
            // global Order element.
            Assert.Equal("Order", ((XmlSchemaElement)doc.RootContext.SchemaParticle).Name);
            Assert.Equal("7", doc.OptionalNodeValue(doc.CreateNavigator(), "/o:Order/o:Id"));
            // OptionalNodeValue gives null instead of throwing when the path matches nothing, as
            // for the absent Note.
            Assert.Null(doc.OptionalNodeValue(doc.CreateNavigator(), "/o:Order/o:Note"));
        }

        /// <summary>
        /// Each row breaks one schema rule: Id is missing, both Card and Cash are given, Status is
        /// outside its enumeration, or the schema uses an undeclared type prefix. Assert.Throws
        /// demands exactly EapXmlDocumentException, so each failure must be wrapped, not passed
        /// through raw.
        /// </summary>
        [Theory]
        [InlineData("<o:Order xmlns:o='urn:order'><o:Item><o:Name>a</o:Name></o:Item></o:Order>", OrderSchema)]
        [InlineData("<o:Order xmlns:o='urn:order'><o:Id>7</o:Id><o:Card>1</o:Card><o:Cash>2</o:Cash></o:Order>", OrderSchema)]
        [InlineData("<o:Order xmlns:o='urn:order'><o:Id>7</o:Id><o:Status>Lost</o:Status></o:Order>", OrderSchema)]
        [InlineData("<o:Order xmlns:o='urn:order'/>", "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='A' type='o:Missing'/></xs:schema>")]
        public void LoadAndValidateStrings_DocumentOrSchemaErrorThrows(string xml, string schema)
        {
            Assert.Throws<EapXmlDocumentException>(() => new EapXmlDocument().LoadAndValidateStrings(xml, schema));
        }

        [Fact]
        public void LoadAndValidateFiles_ValidatesResourcesOfTheCallersAssembly()
        {
            var caller = new PackageDocumentCreator("any");
            var doc = new EapXmlDocument();
            // Resources are looked up through the caller object passed in, so any
            // PackageDocumentCreator instance serves, whatever its package id.
            doc.LoadAndValidateFiles(caller, PackageDocumentCreator.EapXmlFile, PackageDocumentCreator.EapCommonSchema);

            Assert.Equal("PackageDocumentDescriptions", doc.DocumentElement.LocalName);
            Assert.Equal("pdd", doc.DefaultPrefix);

            var missing = Assert.Throws<EapXmlDocumentException>(
                () => new EapXmlDocument().LoadAndValidateFiles(caller, "Missing.xml", PackageDocumentCreator.EapCommonSchema));
            // A missing resource is reported by its name in the exception message.
            Assert.Contains("Missing.xml", missing.Message);
        }

        [Fact]
        public void LoadNoValidate_LoadsWithoutSchemaAndLetsParseErrorsThrough()
        {
            var doc = new EapXmlDocument();
            doc.LoadNoValidate("<a xmlns='urn:x'><b/></a>");

            // Without a schema the root context still points at the document element, but it
            // carries no schema particle.
            Assert.Same(doc.DocumentElement, doc.RootContext.DocumentNode);
            Assert.Null(doc.RootContext.SchemaParticle);
            // Malformed XML is not wrapped here: the raw XmlException reaches the caller, unlike
            // with the validating loaders.
            Assert.Throws<XmlException>(() => new EapXmlDocument().LoadNoValidate("<a><b></a>"));
        }

        [Fact]
        public void LoadEmptyDocument_StartsThePrefixedRootOfTheSchema()
        {
            var doc = new EapXmlDocument();
            doc.LoadEmptyDocument("Order", OrderSchema);

            // The empty document starts with an XML declaration. Its root carries the schema's
            // target namespace and prefix, plus an xsi declaration.
            Assert.IsType<XmlDeclaration>(doc.FirstChild);
            Assert.Equal("o:Order", doc.DocumentElement.Name);
            Assert.Equal("urn:order", doc.DocumentElement.NamespaceURI);
            Assert.Equal("http://www.w3.org/2001/XMLSchema-instance", doc.DocumentElement.GetAttribute("xmlns:xsi"));
            // Item is only a local element inside Order, so it cannot serve as the root of an
            // empty document.
            Assert.Throws<EapXmlDocumentException>(() => new EapXmlDocument().LoadEmptyDocument("Item", OrderSchema));
        }

        [Fact]
        public void LoadEmptyDocument_FromResourceThenIntegrateSchemaAllowsItsElements()
        {
            var caller = new PackageDocumentCreator("any");
            var doc = new EapXmlDocument();
            doc.LoadEmptyDocument(caller, "Request", "Message.xsd");
            Assert.Equal("msg:Request", doc.DocumentElement.Name);

            // Integrating a second schema returns its prefix and namespace and declares that
            // prefix on the existing root.
            doc.IntegrateSchemaIntoSet(caller, "Tracking.xsd", "Trace", out string defNs, out string defUri);
            Assert.Equal("trk", defNs);
            Assert.Equal("urn:eap:tracking", defUri);
            Assert.Equal("urn:eap:tracking", doc.DocumentElement.GetAttribute("xmlns:trk"));

            Assert.True(doc.AddNodeToDoc("Extension", out var extension));
            // The insertion and join methods take the prefix ("trk", "o") in the namespace slot of
            // the qualified name. FindParticleFromRoot and EnumInSchema take the URI there
            // instead.
            Assert.True(doc.JoinNodeToDoc(new XmlQualifiedName("Trace", "trk"), extension, out var trace));
            Assert.Equal("trk:Trace", trace.DocumentNode.Name);
        }

        [Fact]
        public void IntegrateSchemaIntoSet_TakesASchemaWithoutNamespaceWhoseNodesJoinByEmptyUri()
        {
            var doc = EmptyOrder();
            // The test class is the caller here, so NoNamespace.xsd is read from the test
            // assembly's own resources.
            doc.IntegrateSchemaIntoSet(this, "NoNamespace.xsd", null, out _, out _);
            doc.AddNodeToDoc("Ext", out var ext);

            // Nodes of a schema without a target namespace are joined with an empty URI; Flag ends
            // up as an attribute owned by Ext.
            Assert.True(doc.JoinUnqualifiedNodeToDoc(new XmlQualifiedName("Flag", string.Empty), string.Empty, ext, out var flag));
            Assert.Same(ext.DocumentNode, ((XmlAttribute)flag.DocumentNode).OwnerElement);
        }

        [Fact]
        public void AddNodeValueToDoc_PlacesElementsAndAttributesInSchemaOrder()
        {
            var doc = EmptyOrder();
            // Values are added as Status, Id, Cash, Version, yet the children come out as Id,
            // Cash, Status. Placement follows the schema sequence, not the call order, and the
            // unqualified attribute Version is named with an empty namespace.
            Assert.True(doc.AddNodeValueToDoc("Status", "Open"));
            Assert.True(doc.AddNodeValueToDoc(new XmlQualifiedName("Id", "o"), "7"));
            Assert.True(doc.AddNodeValueToDoc("Cash", "5"));
            Assert.True(doc.AddNodeValueToDoc(new XmlQualifiedName("Version", string.Empty), "2"));

            Assert.Equal(new[] { "Id", "Cash", "Status" }, ChildNames(doc.DocumentElement));
            Assert.Equal("2", doc.DocumentElement.GetAttribute("Version"));
            // An undeclared name returns false rather than throwing.
            Assert.False(doc.AddNodeValueToDoc("Unknown", "x"));
        }

        [Fact]
        public void AddNodeToDoc_SecondCallAddsRepetitionAfterTheFirst()
        {
            var doc = EmptyOrder();
            // Adding Name creates its Item parent on the way. The second Name goes into that same
            // first Item, giving "ab". AddNodeToDoc for Item and AddRepeatedElement each add a new
            // Item, so the children become Item(a,b), Item, Item, and all three stay before Note.
            doc.AddNodeValueToDoc("Name", "a");
            doc.AddNodeValueToDoc("Note", "n");
            Assert.True(doc.AddNodeValueToDoc("Name", "b"));
            Assert.True(doc.AddNodeToDoc("Item", out var item));
            Assert.True(doc.AddRepeatedElement(item, out _));

            Assert.Equal(new[] { "Item", "Item", "Item", "Note" }, ChildNames(doc.DocumentElement));
            Assert.Equal("ab", doc.DocumentElement.FirstChild.InnerText);
        }

        [Fact]
        public void AddRepeatedElement_StaysUnderItsOwnInstanceOfARepeatedParent()
        {
            var doc = new EapXmlDocument();
            doc.LoadEmptyDocument(new PackageDocumentCreator("any"), "Request", "Message.xsd");
            doc.AddNodeToDoc("Section", out var first);
            doc.AddNodeToDoc("Section", out var second);
            // Line is inserted under the first of two Sections and a value under the second.
            // Repeating that Line adds the copy under the first Section only, and the second keeps
            // just "b".
            doc.InsertNode(new XmlQualifiedName("Line", "msg"), first, out var line);
            doc.InsertNodeValue("Line", second, "b");

            Assert.True(doc.AddRepeatedElement(line, out _));
            Assert.Equal(new[] { "Line", "Line" }, ChildNames(first.DocumentNode));
            Assert.Equal("b", second.DocumentNode.InnerText);
        }

        [Fact]
        public void AddNodeToDoc_SecondAlternativeOfChoiceThrows()
        {
            var doc = EmptyOrder();
            doc.AddNodeValueToDoc("Cash", "5");
            doc.AddNodeValueToDoc("Note", "n");

            // Cash has already taken the Card/Cash choice, so Card throws even though Note was
            // added in between.
            Assert.Throws<EapXmlDocumentException>(() => doc.AddNodeValueToDoc("Card", "1"));
        }

        [Fact]
        public void InsertNode_PlacesUnderTheGivenNodeAndForceAddsDuplicate()
        {
            var doc = EmptyOrder();
            doc.AddNodeToDoc("Item", out var first);
            doc.AddNodeToDoc("Item", out var second);

            // Qty is inserted before Name under the second Item, yet it ends up after it ("b3")
            // because placement follows the schema.
            Assert.True(doc.InsertNodeValue("Qty", second, "3"));
            Assert.True(doc.InsertNodeValue(new XmlQualifiedName("Name", "o"), second, "b"));
            Assert.True(doc.InsertNode(new XmlQualifiedName("Name", "o"), first, out var name));
            name.DocumentNode.InnerText = "a";
            // A second Name under the first Item is refused with false once one exists;
            // InsertNodeForce adds the duplicate anyway.
            Assert.False(doc.InsertNode(new XmlQualifiedName("Name", "o"), first, out _));
            Assert.True(doc.InsertNodeForce(new XmlQualifiedName("Name", "o"), first, out _));

            Assert.Equal(new[] { "Name", "Name" }, ChildNames(first.DocumentNode));
            Assert.Equal(new[] { "Name", "Qty" }, ChildNames(second.DocumentNode));
            Assert.Equal("b3", second.DocumentNode.InnerText);
        }

        [Fact]
        public void AddNilAttribute_MarksElementsOnly()
        {
            var doc = EmptyOrder();
            doc.AddNodeToDoc("Note", out var note);
            doc.AddNodeToDoc(new XmlQualifiedName("Version", string.Empty), out var version);

            // Nil is written as xsi:nil="true" on the element; the attribute node Version cannot
            // take it, and the call returns false.
            Assert.True(doc.AddNilAttribute(note));
            Assert.Equal("true", ((XmlElement)note.DocumentNode).GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance"));
            Assert.False(doc.AddNilAttribute(version));
        }

        [Fact]
        public void JoinNodeToDoc_GraftsIntoWildcardsAndRefusesElsewhere()
        {
            var doc = EmptyOrder();
            doc.AddNodeToDoc("Ext", out var ext);
            doc.AddNodeToDoc("Id", out var id);

            // Tag joins Ext's element wildcard as t:Tag. Mark, given by the URI urn:tag, becomes
            // an attribute of Ext.
            Assert.True(doc.JoinNodeToDoc(new XmlQualifiedName("Tag", "t"), ext, out var tag));
            Assert.True(doc.JoinUnqualifiedNodeToDoc(new XmlQualifiedName("Mark", string.Empty), "urn:tag", ext, out var mark));
            Assert.Equal("t:Tag", tag.DocumentNode.Name);
            Assert.Same(ext.DocumentNode, ((XmlAttribute)mark.DocumentNode).OwnerElement);

            // Joining returns false under Id, which has no wildcard, and at the Order root. It
            // also returns false for a name that TagSchema does not declare.
            Assert.False(doc.JoinNodeToDoc(new XmlQualifiedName("Tag", "t"), id, out _));
            Assert.False(doc.JoinNodeToDoc(new XmlQualifiedName("Tag", "t"), doc.RootContext, out _));
            Assert.False(doc.JoinNodeToDoc(new XmlQualifiedName("Nothing", "t"), ext, out _));
        }

        [Fact]
        public void EnumInSchema_ListsEnumerationValues()
        {
            var doc = EmptyOrder();

            // Enumeration values come back in schema order, looked up by the URI-qualified type
            // name; an unknown type yields an empty list.
            Assert.Equal(new[] { "Open", "Closed" }, doc.EnumInSchema(new XmlQualifiedName("StatusType", "urn:order")));
            Assert.Empty(doc.EnumInSchema(new XmlQualifiedName("Unknown", "urn:order")));
        }

        [Fact]
        public void FindParticleFromRoot_ReturnsTheSchemaPathToTheElement()
        {
            var doc = EmptyOrder();

            // The returned context chains upward through ParentNode: Card, then its choice, then
            // the Order sequence, then the Order element. The same local name in another namespace
            // is not found.
            Assert.True(doc.FindParticleFromRoot(new XmlQualifiedName("Card", "urn:order"), out var card));
            Assert.IsType<XmlSchemaChoice>(card.ParentNode.SchemaParticle);
            Assert.IsType<XmlSchemaSequence>(card.ParentNode.ParentNode.SchemaParticle);
            Assert.Equal("Order", ((XmlSchemaElement)card.ParentNode.ParentNode.ParentNode.SchemaParticle).Name);
            Assert.False(doc.FindParticleFromRoot(new XmlQualifiedName("Card", "urn:other"), out _));
        }

        [Fact]
        public void GetDefaultNamespaceUsingSchemas_NeedsQualifiedForm()
        {
            var doc = EmptyOrder();
            // With qualified element form the schema set gives the prefix "o" and the URI
            // urn:order.
            Assert.True(doc.GetDefaultNamespaceUsingSchemas(doc.Schemas, out var defNs, out var defUri));
            Assert.Equal("o", defNs);
            Assert.Equal("urn:order", defUri);

            // Dropping elementFormDefault makes local elements unqualified by XSD default, and the
            // lookup then fails and leaves the URI null.
            var unqualified = new XmlSchemaSet();
            unqualified.Add(XmlSchema.Read(new System.IO.StringReader(OrderSchema.Replace("elementFormDefault='qualified'", string.Empty)), null));
            Assert.False(doc.GetDefaultNamespaceUsingSchemas(unqualified, out defNs, out defUri));
            Assert.Null(defUri);
        }

        [Fact]
        public void ToXDocument_ReturnsTheDocumentAsLinq()
        {
            var doc = EmptyOrder();
            doc.AddNodeValueToDoc("Id", "7");

            // ToXDocument is a property. The LINQ root carries the expanded name {urn:order}Order
            // and has the added Id text as its value.
            XDocument linq = doc.ToXDocument;
            Assert.Equal("{urn:order}Order", linq.Root.Name.ToString());
            Assert.Equal("7", linq.Root.Value);
        }
    }
}
