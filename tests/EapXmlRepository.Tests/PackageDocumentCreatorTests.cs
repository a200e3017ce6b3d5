/*
 * Tests PackageDocumentCreator end to end on the packages OrderRequest, OrderResponse and
 * OrderStatus. Each test creates a package's document, optionally for a document id, and lists or
 * resolves value hints through dictionaries keyed by hint name. It then finalizes the document and
 * parses CreatedDocumentString with LINQ to XML to check element order, values and namespaces.
 * Failures are checked through GetFailedElementNames or EapXmlDocumentException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace EapXmlRepository.Tests
{
    public class PackageDocumentCreatorTests
    {
        private static readonly XNamespace Msg = "urn:eap:message";
        private static readonly XNamespace Trk = "urn:eap:tracking";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// The lists feed hints that take several strings. Sender is markup-like text that must
        /// come out escaped, and Payload is a fragment that must come out as real elements.
        /// </summary>
        private static readonly Dictionary<string, object> RequestValues = new Dictionary<string, object>
        {
            { "Keywords", new List<string> { "books", "paper" } },
            { "Sender", "<shop & co>" },
            { "TitleSectionBody", "Order 7" },
            { "Lines", new List<string> { "2 books", "1 paper" } },
            { "Payload", "<item sku='42'/>" },
            { "Origin", "web" },
        };

        private static Dictionary<string, ValueHint> Values(Dictionary<string, object> values)
        {
            // Wraps each raw value in a ValueHint with a null second argument, the same way
            // Program builds its resolved hints.
            return values.ToDictionary(v => v.Key, v => new ValueHint(v.Value, null));
        }

        private static PackageDocumentCreator Create(string packageId, string documentId)
        {
            var creator = new PackageDocumentCreator(packageId);
            // A null document id selects the parameterless CreateDocument, so one helper covers
            // both overloads.
            if (documentId == null)
            {
                creator.CreateDocument();
            }
            else
            {
                creator.CreateDocument(documentId);
            }
            return creator;
        }

        private static XElement Finalize(PackageDocumentCreator creator, Dictionary<string, object> values)
        {
            creator.ResolveAndFinalize(Values(values));
            return XDocument.Parse(creator.CreatedDocumentString).Root;
        }

        [Fact]
        public void CreateDocument_BuildsThePackageDocument()
        {
            var creator = Create("OrderRequest", null);
            XElement root = Finalize(creator, RequestValues);

            Assert.Empty(creator.GetFailedElementNames());
            Assert.Equal(Msg + "Request", root.Name);
            // Root children follow schema order. Note is present even without a value because it
            // is written with xsi:nil.
            Assert.Equal(new[] { "Header", "Body", "Payload", "Extension", "Note" },
                root.Elements().Select(e => e.Name.LocalName));
            // MessageId is generated, so only its urn:uuid: form is checked; without a document
            // id, Priority is Normal.
            Assert.StartsWith("urn:uuid:", root.Element(Msg + "Header").Element(Msg + "MessageId").Value);
            Assert.Equal("Normal", root.Element(Msg + "Header").Element(Msg + "Priority").Value);
        }

        [Fact]
        public void CreateDocument_WithDocumentIdPlacesRootContextsAndChosenAlternatives()
        {
            var creator = Create("OrderRequest", "Urgent");
            XElement header = Finalize(creator, RequestValues).Element(Msg + "Header");

            Assert.Empty(creator.GetFailedElementNames());
            // With the Urgent id, Priority becomes High, and the two Keywords values come out as
            // repeated Keyword elements before Sender.
            Assert.Equal("High", header.Element(Msg + "Priority").Value);
            Assert.Equal(new[] { "MessageId", "Priority", "Keyword", "Keyword", "Sender" },
                header.Elements().Select(e => e.Name.LocalName));

            // OrderResponse gets a Body with a fixed title only for the Failed id, and has no Body
            // without an id.
            var failed = Create("OrderResponse", "Failed");
            XElement response = Finalize(failed, new Dictionary<string, object>());
            Assert.Equal("Order failed", response.Element(Msg + "Body").Element(Msg + "Section").Element(Msg + "Title").Value);
            Assert.Null(Finalize(Create("OrderResponse", null), new Dictionary<string, object>()).Element(Msg + "Body"));

            // OrderStatus switches its root element between Request and Response by document id.
            Assert.Equal(Msg + "Request", Finalize(Create("OrderStatus", null), new Dictionary<string, object>()).Name);
            Assert.Equal(Msg + "Response", Finalize(Create("OrderStatus", "Reply"), new Dictionary<string, object>()).Name);
        }

        [Fact]
        public void CreateDocument_ShareContextTwoLevelsDeep()
        {
            var creator = Create("OrderRequest", null);
            XElement body = Finalize(creator, RequestValues).Element(Msg + "Body");

            Assert.Empty(creator.GetFailedElementNames());
            // The title and both lines share one Section rather than each creating its own.
            XElement section = Assert.Single(body.Elements());
            Assert.Equal(new[] { "Order 7", "2 books", "1 paper" }, section.Elements().Select(e => e.Value));

            // OrderStatus fills its Section title with the fixed text Shipped and needs no values
            // at all.
            var status = Create("OrderStatus", null);
            section = Assert.Single(Finalize(status, new Dictionary<string, object>()).Element(Msg + "Body").Elements());
            Assert.Empty(status.GetFailedElementNames());
            Assert.Equal("Shipped", section.Element(Msg + "Title").Value);
        }

        [Fact]
        public void CreateSubDocuments_JoinsAndScopesSubDocuments()
        {
            var creator = new PackageDocumentCreator("OrderResponse");
            // The sub-documents are kept by name in creation order. Trace is joined under
            // Extension in the tracking namespace, and Result sits directly under the root.
            creator.CreateSubDocuments("Failed", "Trace", "Result");

            Assert.Equal(new[] { "Trace", "Result" }, creator.RootPackageDocument.SubDocuments.Keys);
            XElement root = XDocument.Parse(creator.CreatedDocumentString).Root;
            Assert.NotNull(root.Element(Msg + "Extension").Element(Trk + "Trace"));
            Assert.NotNull(root.Element(Msg + "Result"));
        }

        [Fact]
        public void CreateDocument_UnknownPackageThrows()
        {
            // An unknown package id throws during Create, and the message names the id.
            var error = Assert.Throws<EapXmlDocumentException>(() => Create("NoSuchPackage", null));
            Assert.Contains("NoSuchPackage", error.Message);
        }

        [Fact]
        public void GetValueHints_ListsWhatTheCallerMustResolve()
        {
            var creator = Create("OrderRequest", null);
            Dictionary<string, ValueHint> hints = creator.GetValueHints();

            // Six hints are reported, and TitleSectionBody is a node-name hint.
            Assert.Equal(new[] { "Keywords", "Lines", "Origin", "Payload", "Sender", "TitleSectionBody" },
                hints.Keys.OrderBy(k => k));
            Assert.Equal(ValueHint.NodeNameHint, hints["TitleSectionBody"].HintType);
            Assert.Equal("a well-formed xml fragment", hints["Payload"].GetParameterValue("Content"));
            // Parameters are read by their type, and an absent type gives null.
            Assert.Null(hints["Payload"].GetParameterValue("Other"));
            // Filtering by hint type keeps only the two list hints.
            Assert.Equal(new[] { "Keywords", "Lines" },
                creator.GetValueHintsForType(ValueHint.StringListHintType).Keys.OrderBy(k => k));
        }

        [Fact]
        public void GetValueHints_SubDocumentHintsGetTheirNamesFromTheSubDocument()
        {
            Dictionary<string, ValueHint> hints = Create("OrderResponse", null).GetValueHints();

            // OrderResponse also reports the hints of its Trace sub-document. TraceIdTrace has the
            // sub-document node-name type and Hops the array-list type.
            Assert.Equal(new[] { "Hops", "OutcomeResult", "TraceIdTrace" }, hints.Keys.OrderBy(k => k));
            Assert.Equal(ValueHint.SubdocNodeNameHint, hints["TraceIdTrace"].HintType);
            Assert.Equal(ValueHint.ArrayListType, hints["Hops"].HintType);
        }

        [Fact]
        public void ValueHint_DerivedValueReadsOnlyItsOwnHintAndTypedParameters()
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml("<v xmlns='urn:p'><DerivedValue><Parameter ParameterType='Content'>c</Parameter></DerivedValue>" +
                "<DerivedValue><Hint HintType='StringType'>Own</Hint><Parameter>untyped</Parameter></DerivedValue>" +
                "<Hint HintType='StringType'>Sibling</Hint></v>");

            // A DerivedValue with only typed parameters has no hint type, but its Content
            // parameter is still readable.
            var parametersOnly = new ValueHint(doc.DocumentElement.ChildNodes[0].CreateNavigator(), string.Empty, null, null);
            Assert.Null(parametersOnly.HintType);
            Assert.Equal("c", parametersOnly.GetParameterValue("Content"));

            // The hint takes its name from the Hint inside its own DerivedValue and ignores the
            // sibling Hint outside it. A Parameter with no ParameterType cannot be fetched by
            // name.
            var hint = new ValueHint(doc.DocumentElement.ChildNodes[1].CreateNavigator(), string.Empty, null, null);
            Assert.Equal("Own", hint.HintName);
            Assert.Null(hint.GetParameterValue("untyped"));
        }

        [Fact]
        public void ResolveAndFinalize_WritesValuesByFormat()
        {
            XElement root = Finalize(Create("OrderRequest", null), RequestValues);
            XElement header = root.Element(Msg + "Header");

            // A list value becomes one Keyword element per entry, in list order.
            Assert.Equal(new[] { "books", "paper" }, header.Elements(Msg + "Keyword").Select(e => e.Value));
            // A plain string is written as escaped text, not parsed.
            Assert.Equal("<shop & co>", header.Element(Msg + "Sender").Value);
            // Payload's fragment is parsed into an unqualified item element.
            Assert.Equal("42", root.Element(Msg + "Payload").Element("item").Attribute("sku").Value);
            Assert.Equal("true", root.Element(Msg + "Note").Attribute(Xsi + "nil").Value);
            // Origin is written as a tracking-namespace attribute on Extension; TraceId is
            // generated without any value given.
            Assert.Equal("web", root.Element(Msg + "Extension").Attribute(Trk + "Origin").Value);
            Assert.StartsWith("urn:uuid:", root.Element(Msg + "Extension").Element(Trk + "TraceId").Value);
        }

        [Fact]
        public void ResolveAndFinalize_WritesMcoXmlAndArrayListAsMarkup()
        {
            var creator = Create("OrderResponse", null);
            // The Hops and OutcomeResult values are markup using the trk and msg prefixes, and
            // they parse into elements of those namespaces.
            XElement root = Finalize(creator, new Dictionary<string, object>
            {
                { "TraceIdTrace", "t-17" },
                { "Hops", "<trk:Hop>gateway</trk:Hop><trk:Hop>store</trk:Hop>" },
                { "OutcomeResult", "<msg:Outcome code='0'>Accepted</msg:Outcome>" },
            });

            Assert.Empty(creator.GetFailedElementNames());
            XElement outcome = Assert.Single(root.Element(Msg + "Result").Elements());
            Assert.Equal("0", outcome.Attribute("code").Value);
            XElement trace = root.Element(Msg + "Extension").Element(Trk + "Trace");
            Assert.Equal("t-17", trace.Element(Trk + "TraceId").Value);
            Assert.Equal(new[] { "gateway", "store" }, trace.Element(Trk + "Hops").Elements(Trk + "Hop").Select(e => e.Value));
        }

        [Fact]
        public void FinalizeDocument_DropsUnresolvedElementsAndEmptySubDocumentTrees()
        {
            var request = Create("OrderRequest", null);
            // Only Lines is resolved. Unknown names no hint, and it is ignored without an error.
            request.ResolveNodes(Values(new Dictionary<string, object> { { "Lines", "1 paper" }, { "Unknown", "x" } }));
            request.FinalizeDocument();
            XElement root = XDocument.Parse(request.CreatedDocumentString).Root;

            // Unresolved Keyword and Sender are dropped, Payload is dropped entirely, and Origin
            // is absent as an attribute.
            Assert.Equal(new[] { "MessageId", "Priority" }, root.Element(Msg + "Header").Elements().Select(e => e.Name.LocalName));
            Assert.Equal("1 paper", root.Element(Msg + "Body").Value);
            Assert.Null(root.Element(Msg + "Payload"));
            Assert.Null(root.Element(Msg + "Extension").Attribute(Trk + "Origin"));

            // Only TraceIdTrace is given, so the Result sub-document has no value and its whole
            // tree is removed.
            XElement response = Finalize(Create("OrderResponse", null), new Dictionary<string, object> { { "TraceIdTrace", "t-17" } });
            Assert.Null(response.Element(Msg + "Result"));
        }

        [Fact]
        public void ResolveAndFinalize_LaterDictionariesOverrideEarlierOnes()
        {
            var creator = Create("OrderRequest", null);
            // A later dictionary replaces earlier values for the same hint, so Sender becomes
            // "second". Origin appears only in the first dictionary and still applies.
            creator.ResolveAndFinalize(new[]
            {
                Values(new Dictionary<string, object> { { "Sender", "first" }, { "Origin", "web" } }),
                Values(new Dictionary<string, object> { { "Sender", "second" } }),
            });
            XElement root = XDocument.Parse(creator.CreatedDocumentString).Root;

            Assert.Equal("second", root.Element(Msg + "Header").Element(Msg + "Sender").Value);
            Assert.Equal("web", root.Element(Msg + "Extension").Attribute(Trk + "Origin").Value);
        }

        [Fact]
        public void GetFailedElementNames_ListsElementsThatCannotBePlaced()
        {
            var creator = Create("OrderResponse", "Trace");
            Finalize(creator, new Dictionary<string, object> { { "TraceIdTrace", "t-17" }, { "Hops", "<trk:Hop>x</trk:Hop>" } });

            // With the Trace id, TraceId and Hops cannot be placed, and they are reported by
            // qualified name in this order.
            Assert.Equal(new[] { "trk:TraceId", "trk:Hops" }, creator.GetFailedElementNames());
        }

        [Fact]
        public void FinalizeDocument_ValueOfUnknownTypeThrows()
        {
            var creator = Create("OrderRequest", null);
            // An int is neither a string nor a list of strings. ResolveNodes accepts it, but
            // FinalizeDocument throws.
            creator.ResolveNodes(Values(new Dictionary<string, object> { { "Sender", 42 } }));

            Assert.Throws<EapXmlDocumentException>(() => creator.FinalizeDocument());
        }
    }
}
