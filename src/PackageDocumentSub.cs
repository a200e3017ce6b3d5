/*
 * Package document built from a SubDocument element; it writes into the root's shared
 * EapXmlDocument instead of a document of its own. CreateDocumentSkeleton reads the sub-document's
 * name and options and integrates its schemas. It then places an optional scope or join context
 * node and its root element below the parent's insertion node, and finally builds its own nested
 * sub-documents. The node where it ended up, the root element first and the context node second,
 * is InsertionTreeNode, which AddNodeToDoc and any child sub-documents build on.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace EapXmlRepository
{
    public class PackageDocumentSub : PackageDocument
    {
        private bool excludeEmptyTree;
        /// <summary>
        /// Tree node of the root element, set only when the context names a RootElement;
        /// InsertionTreeNode prefers it over the context node.
        /// </summary>
        private ParticleTreeNode docRootTreeNode;
        /// <summary>
        /// The parent's InsertionTreeNode; null for a sub-document of the root document, which then
        /// places its nodes at document level.
        /// </summary>
        private readonly ParticleTreeNode parentRootTreeNode;
        /// <summary>
        /// Set only when the context has a SchemaName; otherwise it stays null.
        /// </summary>
        private string defaultUri;
        private string defaultPrefix;
        /// <summary>
        /// Null unless the context has a scope or join element.
        /// </summary>
        private ContextNodeInstruction addContextInstruction;
 
        public PackageDocumentSub(string rootDocId, string descDefUri, EapXmlDocument createdDocRef, XPathNavigator subDocNav, 
            XmlNamespaceManager pkgNsMgr, XPathBuilder pkgBuilder, ParticleTreeNode parentTreeNode)
            : base(descDefUri, subDocNav, pkgNsMgr, pkgBuilder)
        {
            // Shared with the parent, so every node this document adds lands in the same output
            // document. DocumentId stays unset until CreateDocumentSkeleton reads SubDocName.
            CreatedXmlDoc = createdDocRef;
            parentRootTreeNode = parentTreeNode;
            RootDocumentId = rootDocId;
        }

        public Dictionary<string, PackageDocumentSub> CreateDocumentSkeleton(XPathNavigator subDocNav, XPathNavigator reusableCompNav, string parentDefUri)
        {
            string schemaUri = null;
            if (subDocNav.MoveToAttribute(SubDocNameAttribute, PkgDescriptionDocDefaultUri))
            {
                DocumentId = subDocNav.Value;
                subDocNav.MoveToParent();
            }

            if (subDocNav.MoveToAttribute(ExcludeEmptyTreeAttribute, PkgDescriptionDocDefaultUri))
            {
                // TryParse accepts True or False in any letter case; any other text, or a missing
                // attribute, leaves the flag false.
                if (!Boolean.TryParse(subDocNav.Value, out excludeEmptyTree))
                {
                    excludeEmptyTree = false;
                }
                subDocNav.MoveToParent();
            }
            XPathNavigator contextNav = subDocNav.SelectSingleNode(
                PkgDescPathBuilder.QualifiedXPath(false, SubDocumentContextElement), PkgDescNsMgr);
            // Without a SubDocumentContext no schema, context node or root element is added, and
            // only nested sub-documents are processed.
            if (contextNav != null)
            {
                string rootElement;
                string schemaFile;
                List<string> additionalSchema;
                GetContextValues(PkgDescPathBuilder, PkgDescNsMgr, contextNav, out schemaFile, 
                    out rootElement, out additionalSchema);

                if (!string.IsNullOrEmpty(schemaFile))
                {
                    string validPrefix;
                    // The schema is integrated together with the root element name, and the prefix
                    // and URI it reports become this document's defaults.
                    CreatedXmlDoc.IntegrateSchemaIntoSet(this, schemaFile, rootElement, out validPrefix, out schemaUri);
                    defaultPrefix = validPrefix;
                    defaultUri = schemaUri;
                }

                foreach (string addSchema in additionalSchema)
                {
                    CreatedXmlDoc.IntegrateSchemaIntoSet(this, addSchema, null, out _, out _);
                }

                // package rules indicate joins stored in parent subdoc
                bool hasAddContext = ContextIncomplete(contextNav, parentDefUri, out addContextInstruction);
                if (hasAddContext)
                {
                    ParticleTreeNode ctn;
                    bool didAdd;

                    // With no parent node the context element goes in at document level; otherwise
                    // it is inserted below the parent node. Failure in either case throws.
                    if (parentRootTreeNode == null)
                    {
                        didAdd = CreatedXmlDoc.AddNodeToDoc(addContextInstruction.ContextElementName, out ctn);
                    }
                    else
                    {
                        didAdd = CreatedXmlDoc.InsertNode(addContextInstruction.ContextElementName, parentRootTreeNode, out ctn);
                    }

                    if (!didAdd)
                    {
                        throw new EapXmlDocumentException("Unable to add context node at root");
                    }
                    // Resolves the context instruction; the root element and later AddNodeToDoc
                    // calls build on this node.
                    addContextInstruction.ContextTreeNode = ctn;
                }

                if (rootElement != null)
                {
                    // schemaUri stays null when no SchemaName was given, so the root name then
                    // has no namespace.
                    var rootQName = new XmlQualifiedName(rootElement, schemaUri);
                    ParticleTreeNode newTreeNode;
                    bool replacedRoot;

                    // Without a context node, the root element goes in at document level or is
                    // force-inserted below the parent node.
                    if (!hasAddContext)
                    {
                        if (parentRootTreeNode == null)
                        {
                            replacedRoot = CreatedXmlDoc.AddNodeToDoc(rootQName, out newTreeNode);
                        }
                        else
                        {
                            replacedRoot = CreatedXmlDoc.InsertNodeForce(rootQName, parentRootTreeNode, 
                                out newTreeNode);
                        }

                        if (!replacedRoot)
                        {
                            throw new EapXmlDocumentException("Unable to add node at root");
                        }
                    }
                    else
                    {
                        // A scope context has the root element force-inserted below it; a join
                        // context has it joined against the context node instead.
                        if (string.Equals(addContextInstruction.ContextElementAddType, ValueNodeInstruction.ScopeElementNameElement))
                        {
                            replacedRoot = CreatedXmlDoc.InsertNodeForce(rootQName, addContextInstruction.ContextTreeNode, 
                                out newTreeNode);
                            if (!replacedRoot)
                            {
                                throw new EapXmlDocumentException("Unable to insert node at root");
                            }
                        }
                        else
                        {
                            replacedRoot = CreatedXmlDoc.JoinNodeToDoc(rootQName,
                                addContextInstruction.ContextTreeNode, out newTreeNode);
                            if (!replacedRoot)
                            {
                                throw new EapXmlDocumentException("Unable to join node at root");
                            }
                        }
                    }
                    // From here on InsertionTreeNode returns the root element node.
                    docRootTreeNode = newTreeNode;
                }
            }

            // Runs after the root element is placed, so nested sub-documents attach below it, or
            // below the context node when there is none; the parent merges the returned
            // dictionary.
            AddSubDocuments(reusableCompNav);
            return subDocuments;
        }

        /// <summary>
        /// Returns true when the context has a ScopeElementName child, or failing that a
        /// JoinElementName child, and builds the instruction from it. The add type is that child's
        /// local name, which is later compared with ScopeElementNameElement.
        /// </summary>
        private bool ContextIncomplete(XPathNavigator contextNav, string parentDefUri, out ContextNodeInstruction contextInstruct)
        {
            contextInstruct = null;
            // A separate navigator leaves contextNav where it was.
            XPathNavigator addNav = contextNav.CreateNavigator();
            bool hasScopeElement = addNav.MoveToChild(ValueNodeInstruction.ScopeElementNameElement, PkgDescriptionDocDefaultUri);
            if (!hasScopeElement)
            {
                hasScopeElement = addNav.MoveToChild(ValueNodeInstruction.JoinElementNameElement, PkgDescriptionDocDefaultUri);
            }

            if (hasScopeElement)
            {
                contextInstruct = new ContextNodeInstruction { ContextElementAddType = addNav.LocalName };
                string elementName = addNav.Value;
                string scopedUri = null;
                // The URI is taken only from the very next sibling, and only when that sibling is
                // a scope or join URI element; otherwise the parent's default URI applies.
                if (addNav.MoveToNext())
                {
                    if (addNav.LocalName.Equals(ValueNodeInstruction.ScopeElementUriElement) || addNav.LocalName.Equals(ValueNodeInstruction.JoinElementUriElement))
                    {
                        if (addNav.Value != null)
                        {
                            scopedUri = addNav.Value;
                        }
                    }
                }

                if (scopedUri == null)
                {
                    scopedUri = parentDefUri;
                }

                // The element name is paired with the prefix that the created document's namespace
                // manager holds for that URI, not with the URI itself.
                var prefix = CreatedXmlDoc.NsMgr.LookupPrefix(scopedUri);
                contextInstruct.ContextElementName = new XmlQualifiedName(elementName, prefix);
            }
            return hasScopeElement;
        }

        /// <summary>
        /// Inserts below InsertionTreeNode when this document has its own root element or a scope
        /// context; with only a join context the node is joined against the context node. Either
        /// docRootTreeNode or addContextInstruction must be set.
        /// </summary>
        public bool AddNodeToDoc(XmlQualifiedName nodeName, out ParticleTreeNode newNodeContext)
        {
            bool retVal;
            if (docRootTreeNode != null || string.Equals(
                    addContextInstruction.ContextElementAddType, ValueNodeInstruction.ScopeElementNameElement))
            {
                retVal = CreatedXmlDoc.InsertNode(nodeName, InsertionTreeNode, out newNodeContext);
            }
            else
            {
                retVal = CreatedXmlDoc.JoinNodeToDoc(nodeName, InsertionTreeNode,  out newNodeContext);
            }
            return retVal;
        }

        public override ParticleTreeNode InsertionTreeNode
        {
            get
            {
                return docRootTreeNode ?? addContextInstruction.ContextTreeNode;
            }
        }

        public override ContextNodeInstruction AddContextInstruction
        {
            get { return addContextInstruction; }
        }

        public override string DefaultPrefix
        {
            get { return defaultPrefix; }
        }

        public override string DefaultUri
        {
            get { return defaultUri; }
        }

        public bool ExcludeEmptyTree {get { return excludeEmptyTree; }}
    }
}
