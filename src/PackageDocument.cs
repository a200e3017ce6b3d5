/*
 * Base for a package description document: it wraps a navigator over one description element and
 * turns that element's children into parts of the shared output document. Every lookup is filtered
 * by MeetsDependency, so elements whose DocumentId list omits the root document are passed over.
 * AddSubDocuments finds inline and referenced SubDocument elements and builds a PackageDocumentSub
 * for each, which creates its own skeleton and nested sub-documents. All of them are registered
 * flat in subDocuments. ProcessPackageInstructions turns DocumentInstruction elements into
 * ValueNodeInstruction objects for the caller's list and records those still lacking a value in
 * the caller's hint dictionary.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace EapXmlRepository
{
    public abstract class PackageDocument
    {
        protected XmlNamespaceManager PkgDescNsMgr;
        protected XPathBuilder PkgDescPathBuilder;

        protected const string SchemaNameElement = "SchemaName";
        protected const string RootElementElement = "RootElement";
        protected const string AdditionalSchemaElement = "AdditionalSchema";
        private const string DocumentInstructionElement = "DocumentInstruction";
        private const string InstructionReferenceElement = "InstructionReference";
        private const string NodeInstructionElement = "NodeInstruction";
        private const string ValueInstructionElement = "ValueInstruction";
        private const string SubDocumentElement = "SubDocument";
        private const string DocumentReferenceElement = "DocumentReference";
        protected const string DocumentContextElement = "DocumentContext";
        protected const string SubDocumentContextElement = "SubDocumentContext";

        public const string SubDocNameAttribute = "SubDocName";
        public const string ExcludeEmptyTreeAttribute = "ExcludeEmptyTree";

        /// <summary>
        /// Keyed by DocumentId. It holds nested sub-documents as well as direct ones, because
        /// AddSubDocuments merges each child's own dictionary into this one.
        /// </summary>
        protected readonly Dictionary<string, PackageDocumentSub> subDocuments = new Dictionary<string, PackageDocumentSub>();

        protected PackageDocument(string descDefUri, XPathNavigator docNav, XmlNamespaceManager pkgNsMgr,
            XPathBuilder pkgPathBuilder)
        {
            PkgDescriptionDocDefaultUri = descDefUri;
            PkgDescNsMgr = pkgNsMgr;
            PkgDescPathBuilder = pkgPathBuilder;
            DocumentRootNavigator = docNav;
        }

        /// <summary>
        /// Inline SubDocument children of docNav are listed first, then the targets of
        /// DocumentReference children, each looked up by ComponentId among compNav's SubDocument
        /// elements. Both kinds must pass MeetsDependency; the target of a reference is not tested
        /// again.
        /// </summary>
        protected List<XPathNavigator> GetSubDocumentRoots(XPathNavigator docNav, XPathNavigator compNav)
        {
            var retList = new List<XPathNavigator>();
            string xPath = PkgDescPathBuilder.QualifiedXPath(false, SubDocumentElement);

            // check source subdocument elements
            XPathNodeIterator subDocNavs = docNav.Select(xPath, PkgDescNsMgr);
            foreach(XPathNavigator subDocNav in subDocNavs)
            {
                if (MeetsDependency(subDocNav))
                {
                    retList.Add(subDocNav); 
                }
            }

            // now check reusable elements referenced as subdocuments
            xPath = PkgDescPathBuilder.QualifiedXPath(false, DocumentReferenceElement);
            subDocNavs = docNav.Select(xPath, PkgDescNsMgr);
            foreach (XPathNavigator subDocNav in subDocNavs)
            {
                if (MeetsDependency(subDocNav))
                {
                    string compRef = subDocNav.Value;
                    xPath = PkgDescPathBuilder.QualifiedXPath(false, SubDocumentElement) +
                            PkgDescPathBuilder.AttributeSearchString(PackageDocumentCreator.ComponentIdAttribute, true, compRef);
                    // A reference with no matching component yields null, which is still added;
                    // AddSubDocuments skips null entries.
                    XPathNavigator subDocNode = compNav.SelectSingleNode(xPath, PkgDescNsMgr);
                    retList.Add(subDocNode);
                }
            }
            return retList;
        }

        /// <summary>
        /// Each sub-document shares this document's CreatedXmlDoc and RootDocumentId and is
        /// attached below InsertionTreeNode. That node is null for the root, so top-level
        /// sub-documents are placed at document level.
        /// </summary>
        protected void AddSubDocuments(XPathNavigator reusableComponentNav)
        {
            List<XPathNavigator> foundDocs = GetSubDocumentRoots(DocumentRootNavigator, reusableComponentNav);
            foreach (XPathNavigator subDocNav in foundDocs)
            {
                if (subDocNav != null)
                {
                    var subDoc = new PackageDocumentSub(RootDocumentId, PkgDescriptionDocDefaultUri,
                        CreatedXmlDoc, subDocNav, PkgDescNsMgr,PkgDescPathBuilder, InsertionTreeNode);
                    // DefaultUri is passed as the parent namespace, which the child uses when its
                    // context names no URI; the returned dictionary holds the child's own
                    // descendants.
                    var newDocs = subDoc.CreateDocumentSkeleton(subDocNav, reusableComponentNav, DefaultUri);
                    // Dictionary.Add throws on a repeated DocumentId, and on a null one, which a
                    // SubDocument without a SubDocName attribute leaves.
                    subDocuments.Add(subDoc.DocumentId, subDoc);
                    foreach (var docPair in newDocs)
                    {
                        subDocuments.Add(docPair.Key, docPair.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the DocumentId attribute, in the description's default namespace, as a
        /// space-separated list and passes only when that list contains RootDocumentId exactly;
        /// with no attribute every root passes. For example "main extra" passes for root "extra"
        /// but not for root "ext".
        /// </summary>
        public bool MeetsDependency(XPathNavigator depNav)
        {
            var hasRootDependency = true;
            if (depNav.MoveToAttribute(PackageDocumentCreator.DocumentIdAttribute, PkgDescriptionDocDefaultUri))
            {
                var docIdList = new List<string>(depNav.Value.Split(' '));
                if (!docIdList.Contains(RootDocumentId))
                {
                    hasRootDependency = false;
                }
                // Returns the navigator to its element, so callers that iterate or read Value
                // afterwards see the element, not the attribute.
                depNav.MoveToParent();
            }
            else // no dependency
            {
                hasRootDependency = true;
            }
            return hasRootDependency;
        }

        /// <summary>
        /// schemaName falls back to an empty string and rootElement to null when no element
        /// qualifies. SchemaName takes the first match with no dependency test, while RootElement
        /// and AdditionalSchema entries go through GetDependentValue.
        /// </summary>
        protected void GetContextValues(XPathBuilder pkgDescBuilder, XmlNamespaceManager pkgDescNsMgr, 
            XPathNavigator conNav, out string schemaName, out string rootElement, out List<string> additionalSchemas)
        {
            schemaName = string.Empty;
            rootElement = null;
            additionalSchemas = new List<string>();
            XPathNavigator schemaNameNav = conNav.SelectSingleNode(
                pkgDescBuilder.QualifiedXPath(false, SchemaNameElement), pkgDescNsMgr);
            if (schemaNameNav != null)
            {
                schemaName = schemaNameNav.Value;
            }

            XPathNodeIterator rootElementNav = conNav.Select(pkgDescBuilder.QualifiedXPath(false, RootElementElement), pkgDescNsMgr);
            foreach (XPathNavigator navItem in rootElementNav)
            {
                // The first RootElement whose dependency holds wins; any later ones are ignored.
                rootElement = GetDependentValue(navItem);
                if (rootElement != null)
                {
                    break;
                }
            }

            // Every qualifying AdditionalSchema is collected, in document order.
            XPathNodeIterator schemaNav = conNav.Select(pkgDescBuilder.QualifiedXPath(false, AdditionalSchemaElement), pkgDescNsMgr);
            foreach (XPathNavigator schemaNavItem in schemaNav)
            {
                string addSchema = GetDependentValue(schemaNavItem);
                if (addSchema != null)
                {
                    additionalSchemas.Add(addSchema);
                }
            }
        }

        /// <summary>
        /// Returns null when the DocumentId attribute exists but its space-separated list does not
        /// name the root document exactly, the same test as MeetsDependency.
        /// </summary>
        private string GetDependentValue(XPathNavigator valNav)
        {
            string retVal = null;
            var hasRootDependency = valNav.MoveToAttribute(PackageDocumentCreator.DocumentIdAttribute, PkgDescriptionDocDefaultUri);
            if (hasRootDependency && new List<string>(valNav.Value.Split(' ')).Contains(RootDocumentId))
            {
                valNav.MoveToParent();
                retVal = valNav.Value;
            }
            else
            {
                // With no DocumentId attribute, MoveToAttribute left the navigator on the element,
                // so the element's own text is taken.
                if (!hasRootDependency)
                {
                    retVal = valNav.Value;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Inline DocumentInstruction children are processed before those reached through
        /// InstructionReference, so toAdd keeps that order. A referenced instruction is looked up
        /// by its ComponentId through a path built from ReusableComponentsElement, and it must pass
        /// MeetsDependency as well as its reference.
        /// </summary>
        internal void ProcessPackageInstructions(List<ValueNodeInstruction> toAdd, Dictionary<string, ValueNodeInstruction> unresolvedHints)
        {
            XPathNodeIterator docInstNav = DocumentRootNavigator.Select(PkgDescPathBuilder.QualifiedXPath(
                false, DocumentInstructionElement), PkgDescNsMgr);
            foreach (XPathNavigator docInstructionNav in docInstNav)
            {
                if (MeetsDependency(docInstructionNav))
                {
                    ProcessDocumentInstruction(docInstructionNav, toAdd, unresolvedHints);
                }
            }

            // check reusable instructions
            XPathNodeIterator refInstructionList =
                DocumentRootNavigator.Select(PkgDescPathBuilder.QualifiedXPath(false, InstructionReferenceElement),
                    PkgDescNsMgr);
            foreach (XPathNavigator refInstructionNav in refInstructionList)
            {
                if (MeetsDependency(refInstructionNav))
                {
                    string instructionRef = refInstructionNav.Value;
                    string xPath = PkgDescPathBuilder.QualifiedXPathRecursiveDescendant(true, PackageDocumentCreator.ReusableComponentsElement,
                        DocumentInstructionElement) + PkgDescPathBuilder.AttributeSearchString(
                            PackageDocumentCreator.ComponentIdAttribute, true, instructionRef);
                    XPathNavigator instructionNav = refInstructionNav.SelectSingleNode(xPath, PkgDescNsMgr);
                    // A reference to a missing component returns null and is passed over.
                    if (instructionNav != null && MeetsDependency(instructionNav))
                    {
                        ProcessDocumentInstruction(instructionNav, toAdd, unresolvedHints);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one ValueNodeInstruction per qualifying NodeInstruction and throws if any cannot
        /// be built. Each then gets its value from the first qualifying child of ValueInstruction.
        /// The instructions reach toAdd only when a value was set; with no qualifying
        /// NodeInstruction, or no ValueInstruction element, nothing is added and no error is
        /// raised.
        /// </summary>
        private void ProcessDocumentInstruction(XPathNavigator docInstruction, List<ValueNodeInstruction> toAdd, Dictionary<string, ValueNodeInstruction> unresolvedHints)
        {
            var instNavItems = new List<ValueNodeInstruction>();
            var nodeInstNavList = docInstruction.Select(PkgDescPathBuilder.QualifiedXPath(false,
                NodeInstructionElement), PkgDescNsMgr);
            foreach (XPathNavigator node in nodeInstNavList)
            {
                if (MeetsDependency(node))
                {
                    var nInst = new ValueNodeInstruction(this);
                    bool didCreate = nInst.CreateNodeCreateInstructions(node, PkgDescNsMgr, PkgDescPathBuilder);
                    if (didCreate)
                    {
                        instNavItems.Add(nInst);
                    }
                    else
                    {
                        throw new EapXmlDocumentException("Unable to create document instruction - invalid XML");
                    }
                }
            }

            if (instNavItems.Count > 0)
            {
                var valInstruction = docInstruction.SelectSingleNode(PkgDescPathBuilder.QualifiedXPath(
                    false, ValueInstructionElement), PkgDescNsMgr);
                if (valInstruction != null)
                {
                    // Moves to the first child element; the do-while then walks its siblings until
                    // one passes MeetsDependency.
                    valInstruction.MoveToChild(XPathNodeType.Element);
                    bool valueSet = false;
                    do
                    {
                        if (MeetsDependency(valInstruction))
                        {
                            foreach (ValueNodeInstruction nodeInstruction in instNavItems)
                            {
                                // valueSet keeps only the result from the last instruction in
                                // instNavItems.
                                valueSet = nodeInstruction.AddValue(valInstruction, PkgDescriptionDocDefaultUri, DocumentId);
                                if (nodeInstruction.NeedsValue)
                                {
                                    // A NodeName hint key gets the add-context element's local
                                    // name appended, so hint "Item" under context "Order" is
                                    // stored as "ItemOrder". The root has no add-context, so its
                                    // keys stay unchanged.
                                    if (ValueHint.NodeNameHint.Equals(nodeInstruction.DerivedValueHint.HintType) && AddContextInstruction != null)
                                    {
                                        nodeInstruction.DerivedValueHint.HintName += AddContextInstruction.ContextElementName.Name;
                                    }
                                    // Dictionary.Add throws if two unresolved instructions produce
                                    // the same hint name.
                                    unresolvedHints.Add(nodeInstruction.DerivedValueHint.HintName, nodeInstruction);
                                }
                            }
                            // Only the first child that meets the dependency supplies values.
                            break;
                        }
                    } while (valInstruction.MoveToNext());

                    // Also false when no ValueInstruction child passed MeetsDependency, which then
                    // raises the error below.
                    if (valueSet)
                    {
                        toAdd.AddRange(instNavItems);
                    }
                    else
                    {
                        throw new EapXmlDocumentException("Error in package description XML - no value specified for element when required");
                    }
                }
            }
        }

        /// <summary>
        /// Null for the root document; a sub-document returns the scope or join context built while
        /// creating its skeleton.
        /// </summary>
        public abstract ContextNodeInstruction AddContextInstruction { get; }

        public XPathNavigator DocumentRootNavigator { get; }
        public Dictionary<string, PackageDocumentSub> SubDocuments { get { return subDocuments; } }
        public abstract string DefaultPrefix { get; }
        public abstract string DefaultUri { get; }
        public EapXmlDocument CreatedXmlDoc { get; set; }
        public string DocumentId { get; set; }
        public string RootDocumentId { get; set; }
        public string PkgDescriptionDocDefaultUri { get; private set; }
        /// <summary>
        /// Tree node below which this document's sub-documents are attached; null for the root.
        /// </summary>
        public abstract ParticleTreeNode InsertionTreeNode { get; }
    }
}
