/*
 * Top-level package document: it owns the EapXmlDocument that every sub-document writes into and
 * serves as the root for all dependency checks. CreateDocumentSkeleton loads the output document
 * from the DocumentContext settings and then builds the sub-document tree. After that,
 * GetPackageDocument resolves a document id at any nesting depth to its PackageDocument. The node
 * methods forward to the shared document.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace EapXmlRepository
{
    public class PackageDocumentRoot : PackageDocument
    {
        public PackageDocumentRoot(string docId, string descDefUri, XPathNavigator docNav, XmlNamespaceManager pkgNsMgr, XPathBuilder pkgBuilder)
            : base (descDefUri, docNav, pkgNsMgr, pkgBuilder)
        {
            // The same id serves as DocumentId and RootDocumentId, so MeetsDependency on this
            // document and on all its sub-documents tests against it.
            DocumentId = docId;
            RootDocumentId = docId;
            CreatedXmlDoc = new EapXmlDocument();
        }

        public void CreateDocumentSkeleton(XPathBuilder pkgDescBuilder, XmlNamespaceManager pkgDescNsMgr, XPathNavigator reusableComponentNav)
        {
            // A DocumentContext element is expected here; its SchemaName and RootElement define
            // the empty document.
            XPathNavigator contextNav =
                DocumentRootNavigator.SelectSingleNode(
                    pkgDescBuilder.QualifiedXPath(false, DocumentContextElement), pkgDescNsMgr);
            string rootElement, schemaFile;
            List<string> additionalSchema;
            GetContextValues(pkgDescBuilder, pkgDescNsMgr, contextNav, out schemaFile, out rootElement, out additionalSchema);

            // Sub-documents are added only after loading, since they insert nodes into
            // CreatedXmlDoc and receive DefaultUri, which reads its document element.
            CreatedXmlDoc.LoadEmptyDocument(this, rootElement, schemaFile);
            foreach (string addSchema in additionalSchema)
            {
                // Additional schemas are integrated without a root element, and the prefix and URI
                // they report are discarded.
                CreatedXmlDoc.IntegrateSchemaIntoSet(this, addSchema, null, out _, out _);
            }
            AddSubDocuments(reusableComponentNav);
        }

        public bool JoinNode(XmlQualifiedName currentContextName, ParticleTreeNode lastContext,
            out ParticleTreeNode newContext)
        {
            return CreatedXmlDoc.JoinNodeToDoc(currentContextName, lastContext, out newContext);
        }

        public bool JoinUnqualifiedNode(XmlQualifiedName currentContextName, string searchUri, 
            ParticleTreeNode lastContext, out ParticleTreeNode newContext)
        {
            return CreatedXmlDoc.JoinUnqualifiedNodeToDoc(currentContextName, searchUri,
                lastContext, out newContext);
        }

        public bool InsertNode(XmlQualifiedName currentContextName, ParticleTreeNode lastContext, 
            out ParticleTreeNode newContext)
        {
            return CreatedXmlDoc.InsertNode(currentContextName, lastContext, out newContext);
        }
        
        public bool AddRepeatedNode(ParticleTreeNode currentContext, out ParticleTreeNode repeatedContext)
        {
            return CreatedXmlDoc.AddRepeatedElement(currentContext, out repeatedContext);
        }

        public bool AddNodeToDoc(XmlQualifiedName nodeName, out ParticleTreeNode newNodeContext)
        {
            return CreatedXmlDoc.AddNodeToDoc(nodeName, out newNodeContext);
        }

        public bool AddNilAttribute(ParticleTreeNode context)
        {
            return CreatedXmlDoc.AddNilAttribute(context);
        }

        /// <summary>
        /// Sub-documents at any depth are found here because subDocuments holds them flattened; an
        /// unknown id throws EapXmlDocumentException.
        /// </summary>
        public PackageDocument GetPackageDocument(string docId)
        {
            if (docId == DocumentId)
            {
                return this;
            }

            PackageDocumentSub retVal;
            if (!subDocuments.TryGetValue(docId, out retVal))
            {
                throw new EapXmlDocumentException("Undefined package reference");
            }
            return retVal;
        }

        public bool HasDocumentId
        {
            get { return DocumentId != null; }
        }

        /// <summary>
        /// Null until the created document has a document element.
        /// </summary>
        public override string DefaultUri
        {
            get { return CreatedXmlDoc?.DocumentElement?.NamespaceURI; }
        }

        public override string DefaultPrefix
        {
            get { return CreatedXmlDoc?.DocumentElement?.Prefix; }
        }

        /// <summary>
        /// Null, so top-level sub-documents receive no parent node and place their context or root
        /// element at document level.
        /// </summary>
        public override ParticleTreeNode InsertionTreeNode
        {
            get { return null; }
        }

        public override ContextNodeInstruction AddContextInstruction
        {
            get { return null; }
        }
    }
}
