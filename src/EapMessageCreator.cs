using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace EapXmlRepository
{
  public class ValueNodeInstruction
  {
    private readonly PackageDocument documentRef;
    private const string NodeNameElement = "NodeName";
    private const string UriElement = "Uri";
    private const string UnqualifiedAttribute = "Unqualified";
    private const string AddNilAttribute = "AddNil";
    public const string ScopeElementNameElement = "ScopeElementName";
    public const string ScopeElementUriElement = "ScopeElementUri";
    public const string JoinElementNameElement = "JoinElementName";
    public const string JoinElementUriElement = "JoinElementUri";
    private const string LiteralValueElement = "LiteralValue";
    private const string ValueFormatAttribute = "ValueFormat";
    public const string XmlFormatValue = "xml";
    public const string TextFormatValue = "text";
    public const string McoXmlFormatValue = "mcoxml";

    public ValueNodeInstruction(PackageDocument refDoc)
    {
      documentRef = refDoc;
    }

    // Creates a list of instructions to create a node, by using InsertNode or Append commands.
    public bool CreateNodeCreateInstructions(XPathNavigator nodeNav, XmlNamespaceManager creatorNs, XPathBuilder creatorPathBuild)
    {
      string serviceSchemaUri = creatorNs.LookupNamespace(creatorPathBuild.DefaultNsPrefix);
      string serviceSchemaPrefix = documentRef.DefaultPrefix;
      string nodePrefix;
      bool attributeFound = false;
      string valueName = null;

      //<NodeName>name</NodeName>
      //<Uri>uriValue</Uri>
      bool validNode = nodeNav.MoveToChild(NodeNameElement, serviceSchemaUri);

      if (validNode)
      {
        valueName = nodeNav.Value;
        if (serviceSchemaUri != null)
        {
          attributeFound = nodeNav.MoveToAttribute(UnqualifiedAttribute, serviceSchemaUri);
          if (attributeFound == true)
          {
            // Unqualified is read only when the service namespace is known. AddNil is read in the
            // same branch, so both stay false when serviceSchemaUri is null.
            IsUnqualified = nodeNav.ValueAsBoolean;   // already resolved to correct type
            nodeNav.MoveToParent();
          }
          attributeFound = nodeNav.MoveToAttribute(AddNilAttribute, serviceSchemaUri);
        }
        if (attributeFound)
        {
          CreateNilAttribute = nodeNav.ValueAsBoolean;
          nodeNav.MoveToParent();
        }
      }
      
      // Uri is optional. Without it the node takes the default service prefix.
      attributeFound = nodeNav.MoveToNext(UriElement, serviceSchemaUri);

      // the prefix for the default service for this method
      if (attributeFound == true)
      {
        nodePrefix = documentRef.CreatedXmlDoc.NsMgr.LookupPrefix(nodeNav.Value);
      }
      else
      {
        nodePrefix = serviceSchemaPrefix;
      }

      // An unqualified node is named with an empty namespace. The URI of its prefix is kept in
      // SearchUri, and a join can use it to locate the node.
      if (!IsUnqualified)
      {
        QualifiedNodeName = new XmlQualifiedName(valueName, nodePrefix);
      }
      else
      {
        QualifiedNodeName = new XmlQualifiedName(valueName, string.Empty);
        if (nodePrefix != null)
        {
          SearchUri = documentRef.CreatedXmlDoc.NsMgr.LookupNamespace(nodePrefix);
        }
      }

      // Each ScopeElementName or JoinElementName sibling adds one context, in document order. That
      // order, closest parent first, is what GetFirstInstructionNeedingContext and
      // GetLastResolvedInstruction rely on.
      while (nodeNav.MoveToNext())
      {
          if ((nodeNav.LocalName.Equals(ScopeElementNameElement)) || (nodeNav.LocalName.Equals(JoinElementNameElement)))
          {
            ContextNodeInstruction cInst = new ContextNodeInstruction {ContextElementAddType = nodeNav.LocalName};
            valueName = nodeNav.Value;   // value name holds Element name
            nodePrefix = null;
            if (nodeNav.MoveToNext())
            {
              if ((nodeNav.LocalName.Equals(ScopeElementUriElement)) || (nodeNav.LocalName.Equals(JoinElementUriElement)))
              {
                if (nodeNav.Value != null)
                {
                  nodePrefix = documentRef.CreatedXmlDoc.NsMgr.LookupPrefix(nodeNav.Value);
                }
              }
              else
              {
                // When the next sibling is not a URI, the navigator steps back so the outer loop
                // still examines that sibling as a possible context element.
                nodeNav.MoveToPrevious();  // move back because prefix was not found
              }
            }
            // A context without a URI, or whose URI has no registered prefix, falls back to the
            // service's default prefix.
            if (nodePrefix == null)
            {
              nodePrefix = serviceSchemaPrefix;
            }
            cInst.ContextElementName = new XmlQualifiedName(valueName, nodePrefix);
            ContextInstructionList.Add(cInst);
          }
      }
      return validNode;
    }

    public bool AddValue(XPathNavigator valnav, string creatorUri, string subDocName)
    {
      // A LiteralValue supplies its value directly. Any other element describes a value to be
      // resolved later, and it may carry a ValueFormat attribute that replaces the default of
      // text.
      if (valnav.LocalName.Equals(LiteralValueElement))
      {
        DerivedValueHint = new ValueHint(valnav.Value, subDocName);
      }
      else
      {
        if (valnav.MoveToAttribute(ValueFormatAttribute, creatorUri))
        {
          ValueFormat = valnav.Value;
          valnav.MoveToParent();
        }
        DerivedValueHint = new ValueHint(valnav, creatorUri, this, subDocName);
      }
      return true;
    }

    public void ResolveValue(ValueHint resolvedHint)
    {
      // Null or still-unresolved hints are ignored, so the instruction keeps needing a value and
      // AddToDoc drops it.
      if ((resolvedHint != null) && (resolvedHint.IsResolved))
      {
        DerivedValueHint.HintValue = resolvedHint.HintValue;
      }
    }

    // compare the ordered list of context instructions in this instruction 
    // to the ordered list contained in the passed instruction
    public bool IsSameInstructionContext(ValueNodeInstruction testInstruction)
    {
      // Checks whether testInstruction's innermost resolved context is the element this
      // instruction still needs. If it is, the element just created can be shared rather than
      // added a second time.
      bool sameContext = true;
      ContextNodeInstruction firstInstructionNeedingContext = GetFirstInstructionNeedingContext();
      ContextNodeInstruction lastResolvedInstruction = GetLastResolvedInstruction();
      ContextNodeInstruction testLastResolvedInstruction = testInstruction.GetLastResolvedInstruction();

      if (firstInstructionNeedingContext == null)  // test against self - there are no context 
      {
        sameContext = false;                       // instructions needing resolution
      }
      else if (testLastResolvedInstruction.ContextElementName != firstInstructionNeedingContext.ContextElementName)
      {
        sameContext = false;
      }
        // compare tree context
      else if ((lastResolvedInstruction != null)  && (testLastResolvedInstruction.ContextTreeNode != null))
      {
        ParticleTreeNode testNode = lastResolvedInstruction.ContextTreeNode;
        ParticleTreeNode testCompareNode = testLastResolvedInstruction.ContextTreeNode.ParentNode;

        sameContext = DoTreesMatch(testNode, testCompareNode);
      }
        // to be a root element, the test instruction must have exactly 1 unresolved context, the ref ids must match,
        // and there can be no resolved context instruction
      else if (((testInstruction.NumberResolvedContextNodes > 1) && (lastResolvedInstruction == null))
        || (!testInstruction.ReferencedDocumentId.Equals(ReferencedDocumentId)))
      {
        sameContext = false;
      }
      return sameContext;
    }

    // set the contex node of the first unresolved context node to newContext
    public bool SetSameInstructionContext(ParticleTreeNode newContext)
    {
      GetFirstInstructionNeedingContext().ContextTreeNode = newContext;
      return true;
    }

    /// <summary>
    /// True when this instruction's own node is the element named by testInstruction and, for
    /// non-root nodes, the parent chains agree. The caller then writes this instruction's value
    /// straight into that element.
    /// </summary>
    public bool IsValueNode(ContextNodeInstruction testInstruction)
    {
      bool sameValueNode = true;
      ContextNodeInstruction lastResolvedInstruction = GetLastResolvedInstruction();

      if (QualifiedNodeName != testInstruction.ContextElementName)
      {
        sameValueNode = false;
      }
      else if ((IsRootElement == false) && (lastResolvedInstruction != null) &&
                (testInstruction.ContextTreeNode != null))
      {
        ParticleTreeNode testNode = testInstruction.ContextTreeNode.ParentNode;
        ParticleTreeNode testCompareNode = lastResolvedInstruction.ContextTreeNode;

        sameValueNode = DoTreesMatch(testCompareNode, testNode);
      }
      return sameValueNode;
    }

    /// <summary>
    /// Walks both nodes up in step and compares element names at each level. The result is true
    /// only when every name matches and both chains reach a root at the same depth. A shorter chain
    /// on either side gives false. A compositor node shares its parent's DocumentNode and is passed
    /// over, so each step compares one element level on both sides.
    /// </summary>
    private bool DoTreesMatch(ParticleTreeNode compareFrom, ParticleTreeNode compareTo)
    {
      bool sameTreeContext = true;
      bool msgEnd = false;
      while ((sameTreeContext == true) && (msgEnd == false))
      {
        compareFrom = SkipSharedDocumentNodes(compareFrom);
        compareTo = SkipSharedDocumentNodes(compareTo);
        if (compareFrom.DocumentNode.Name != compareTo.DocumentNode.Name)
        {
          sameTreeContext = false;
        }
        else if ((compareFrom.ParentNode == null) && (compareTo.ParentNode == null))
        {
          msgEnd = true;
        }
        else if ((compareTo.ParentNode == null) || (compareFrom.ParentNode == null))
        {
          msgEnd = true;
          sameTreeContext = false;
        }
        else
        {
          compareTo = compareTo.ParentNode;
          compareFrom = compareFrom.ParentNode;
        }
      }
      return sameTreeContext;
    }

    private static ParticleTreeNode SkipSharedDocumentNodes(ParticleTreeNode treeNode)
    {
      while ((treeNode.ParentNode != null) && (treeNode.DocumentNode == treeNode.ParentNode.DocumentNode))
      {
        treeNode = treeNode.ParentNode;
      }
      return treeNode;
    }

    /// <summary>
    /// This is the name-and-tree-node form of the context test. It is true only when newName
    /// matches the outermost unresolved context and the parent chain of nodeValue matches, name by
    /// name, the chain of the innermost resolved context; compositor nodes are passed over as in
    /// DoTreesMatch. With no resolved context or a null node the result is false.
    /// </summary>
    public bool IsSameInstructionContext(XmlQualifiedName newName, ParticleTreeNode nodeValue)
    {
      bool sameContext = true;
      bool msgEnd = false;
      ContextNodeInstruction firstInstructionNeedingContext = GetFirstInstructionNeedingContext();
      ContextNodeInstruction lastResolvedInstruction = GetLastResolvedInstruction();

      if (firstInstructionNeedingContext == null)
      {
        sameContext = false;
      }
      else if (newName != firstInstructionNeedingContext.ContextElementName)
      {
        sameContext = false;
      }
        // compare tree context
      else if ((lastResolvedInstruction != null) && (nodeValue != null))
      {
        ParticleTreeNode testNode = lastResolvedInstruction.ContextTreeNode;
        ParticleTreeNode testCompareNode = nodeValue.ParentNode;
        while ((sameContext == true) && (msgEnd == false))
        {
          testNode = SkipSharedDocumentNodes(testNode);
          testCompareNode = SkipSharedDocumentNodes(testCompareNode);
          if (testNode.DocumentNode.Name != testCompareNode.DocumentNode.Name)
          {
            sameContext = false;
          }
          else if ((testNode.ParentNode == null) && (testCompareNode.ParentNode == null))
          {
            msgEnd = true;
          }
          else if ((testCompareNode.ParentNode == null) || (testNode.ParentNode == null))
          {
            msgEnd = true;
            sameContext = false;
          }
          else
          {
            testCompareNode = testCompareNode.ParentNode;
            testNode = testNode.ParentNode;
          }
        }
      }
      else
      {
        sameContext = false;
      }

      return sameContext;
    }

    // return first context instruction that has not been resolved
    public ContextNodeInstruction GetFirstInstructionNeedingContext()
    {
      return GetFirstInstructionNeedingContext(out _);
    }

    // return first context instruction that has not been resolved
    // set isRoot if it is the root-most instruction
    public ContextNodeInstruction GetFirstInstructionNeedingContext(out bool isRoot)
    {
      isRoot = false;
      ContextNodeInstruction retInstruction = null;
      // ContextInstructionList runs from the closest parent to the outermost ancestor, so scanning
      // from the end finds the outermost context still unresolved. For example, with [B, A] and
      // only A resolved, this returns B with isRoot false. With neither resolved, it returns A
      // with isRoot true.
      for (int instructionindex = (ContextInstructionList.Count - 1); instructionindex >= 0; instructionindex--)
      {
        if (!ContextInstructionList[instructionindex].IsResolved)
        {
          retInstruction = ContextInstructionList[instructionindex];
          // isRoot is set only when the unresolved entry is the last one, meaning no ancestor
          // above it has been placed yet and it must go at the document or sub-document root.
          if (instructionindex != (ContextInstructionList.Count - 1))
          {
            break;
          }
          isRoot = true;
          break;
        }
      }
      return retInstruction;
    }

    // return first resolved context instruction
    public ContextNodeInstruction GetLastResolvedInstruction()
    {
      ContextNodeInstruction retInstruction = null;
      // Scanning from the front returns the innermost resolved context, which is the tree node new
      // children are attached to. Returns null when nothing is resolved.
      foreach (ContextNodeInstruction ci in ContextInstructionList)
      {
        if (ci.IsResolved)
        {
          retInstruction = ci;
          break;
        }
      }
      return retInstruction;
    }

    public object NodeValue 
    {
      get { return DerivedValueHint.HintValue; }
    }

    public bool CreateNilAttribute { get; private set; }

    public bool NeedsValue
    {
      get
      {
        // The instruction needs a value only while a hint exists and is unresolved. With no hint
        // at all the result is false.
        if ((DerivedValueHint == null) || (DerivedValueHint.IsResolved))
        {
          return false;
        }
        return true;
      }
    }

    public ValueHint DerivedValueHint { get; private set; }

    public XmlQualifiedName QualifiedNodeName { get; private set; }

    public bool IsRootElement
    {
      // An instruction with no Scope or Join entries sits directly under the document root.
      get { return ( ContextInstructionList.Count == 0 ); }
    }

    public bool HasCompleteContext
    {
      get
      {
        bool complete = true;
        foreach (ContextNodeInstruction ci in ContextInstructionList)
        {
          if (!ci.IsResolved)
          {
            complete = false;
            break;
          }
        }
        return complete;
      }
    }

    public int NumberResolvedContextNodes 
    {
      get
      {
        int nodeCount = 0;

        foreach (ContextNodeInstruction ci in ContextInstructionList)
        {
          if (!ci.IsResolved)
          {
            nodeCount ++;
          }
        }
        return nodeCount;
      }
    }

    public bool IsUnqualified { get; private set; }

    public string ReferencedDocumentId
    {
      get { return documentRef.DocumentId; }
    }

    public List<ContextNodeInstruction> ContextInstructionList { get; } = new List<ContextNodeInstruction>();

    public string ValueFormat { get; private set; } = TextFormatValue;

    public string SearchUri { get; private set; } = string.Empty;
  }


    //-------------------------  ************************** ---------------
    //-------------------------  PackageDocumentCreator class behind scenes ---------------
    //-------------------------  ************************** ---------------
  public class PackageDocumentCreator
  {
    public const string EapXmlFile = "PackageDocumentDescriptions.xml";
    public const string EapCommonSchema = "EapCommonXml.xsd";

    public const string ReusableComponentsElement = "ReusableComponents";
    public const string PackageElement = "Package";
    public const string DocumentIdAttribute = "DocumentId";
    public const string PackageIdAttribute = "PackageId";
    public const string ComponentIdAttribute = "ComponentId";
    private readonly string packageId;
    private readonly Dictionary<string, ValueNodeInstruction> unresolvedHints;
    private readonly List<ValueNodeInstruction> valueNodeInstructions;
    private readonly List<string> failedAdd;

    public PackageDocumentCreator(string pId)
    {
      packageId = pId;
      unresolvedHints = new Dictionary<string, ValueNodeInstruction>();
      valueNodeInstructions = new List<ValueNodeInstruction>();
      failedAdd = new List<string>();
    }

    /// <summary>
    /// subDocNames is not read, so this behaves the same as CreateDocument(dId).
    /// </summary>
    public void CreateSubDocuments(string dId, params string[] subDocNames)
    {
      InitPackageCreator(dId);
    }

    public void CreateDocument(string dId)
    {
      InitPackageCreator(dId);
    }

    public void CreateDocument()
    {
      InitPackageCreator(string.Empty);
    }

    private void InitPackageCreator(string documentId)
    {
      PackageCreatorDocument = new EapXmlDocument();
      PackageCreatorDocument.LoadAndValidateFiles(this, EapXmlFile, EapCommonSchema);
      CreatorUri = PackageCreatorDocument.NsMgr.LookupNamespace(PackageCreatorDocument.DefaultPrefix);
      PathBuilder = new XPathBuilder(PackageCreatorDocument.DefaultPrefix);

      // <Package PackageId = "___">
      //    <UsedComponents>
      //    <RootDocument DocumentID = "_____" >
      //    <SubDocument DocumentID = "_____">
      //   InsertNode = node to add exists in a tree that does not yet exist (AddNode)
      //   Append = node to add exists in current tree (AddNode)
      //   Join = node to add exists in a tree that exists (AddNode)
      //   Update = node to update exists in current tree (UpdateNode)
      string serviceXpath = PathBuilder.QualifiedXPathRecursiveDescendant(true, PackageElement) +
                            PathBuilder.AttributeSearchString(PackageIdAttribute, true, packageId);

      // The package description must contain a Package element with this PackageId. Otherwise
      // construction stops with an exception.
      XmlNode serviceNode = PackageCreatorDocument.SelectSingleNode(serviceXpath, PackageCreatorDocument.NsMgr);
      if (serviceNode == null)
      {
        throw new EapXmlDocumentException("Specified xpath (" + serviceXpath + ") was not found in package description document");
      }

      XPathNavigator packageNav = serviceNode.CreateNavigator();

      serviceXpath = PathBuilder.QualifiedXPathRecursiveDescendant(true, ReusableComponentsElement);
      XmlNode compNode = PackageCreatorDocument.SelectSingleNode(serviceXpath, PackageCreatorDocument.NsMgr);

      // The root document and its skeleton are created only when a ReusableComponents element
      // exists.
      if (compNode != null)
      {
        //Creation of package document begins here...
        XPathNavigator componentNav = compNode.CreateNavigator();
        RootPackageDocument = new PackageDocumentRoot(documentId, CreatorUri, packageNav, PackageCreatorDocument.NsMgr, PathBuilder);
        RootPackageDocument.CreateDocumentSkeleton(PathBuilder, PackageCreatorDocument.NsMgr, componentNav);
      }

      // Instructions are gathered from the root document first and then from each sub-document,
      // all into one shared list and hint map.
      ProcessPackageInstructions();
    }

    public Dictionary<string, ValueHint> GetValueHints()
    {
      Dictionary<string, ValueHint> hintsReturn = new Dictionary<string, ValueHint>();
      foreach (KeyValuePair<string, ValueNodeInstruction> pair in unresolvedHints)
      {
        hintsReturn.Add(pair.Key, pair.Value.DerivedValueHint);
      }
      return hintsReturn;
    }

    public Dictionary<string, ValueHint> GetValueHintsForType(string hintType)
    {
      Dictionary<string, ValueHint> hintsReturn = new Dictionary<string, ValueHint>();
      foreach (KeyValuePair<string, ValueNodeInstruction> pair in unresolvedHints)
      {
        // HintType is compared case-sensitively here. A null HintType matches only a null type.
        if (string.Equals(pair.Value.DerivedValueHint.HintType, hintType))
        {
          hintsReturn.Add(pair.Key, pair.Value.DerivedValueHint);
        }
      }
      return hintsReturn;
    }


    /// <summary>
    /// Every dictionary is applied before the document is built once, so later dictionaries
    /// overwrite earlier values for the same key.
    /// </summary>
    public void ResolveAndFinalize(Dictionary<string, ValueHint>[] valueArray)
    {
      foreach (Dictionary<string, ValueHint> resolvedValues in valueArray)
      {
        ResolveNodes(resolvedValues);
      }
      FinalizeDocument();
    }

    public void ResolveAndFinalize(Dictionary<string, ValueHint> resolvedNodes)
    {
      ResolveNodes(resolvedNodes);
      FinalizeDocument();
    }

    public void ResolveNodes(Dictionary<string, ValueHint> resolvedNodes)
    {
      try
      {
        ValueNodeInstruction resolvedInstruction;

        foreach (KeyValuePair<string, ValueHint> pair in resolvedNodes)
        {
          // Keys that match no pending instruction are ignored, so a caller can pass values
          // intended for other creators.
          unresolvedHints.TryGetValue(pair.Key, out resolvedInstruction);
          if (resolvedInstruction != null)
          {
            resolvedInstruction.ResolveValue(pair.Value);
          }
        }
      }
      catch (Exception)
      {
        throw new EapXmlDocumentException("Unknown type in unresolved hints");
      }
    }

    public void FinalizeDocument()
    {
      AddToDoc();
    }

    // for all package nav instructions
    //      get add element
    //      get nav return
    //      get value
    //      if value is a feature type, call translate of feature type
    //      add to doc if not written
    private void ProcessPackageInstructions()
    {
      RootPackageDocument.ProcessPackageInstructions(valueNodeInstructions, unresolvedHints);
      foreach (KeyValuePair<string, PackageDocumentSub> pair in RootPackageDocument.SubDocuments)
      {
        pair.Value.ProcessPackageInstructions(valueNodeInstructions, unresolvedHints);
      }
    }

    // for all nodeInstructions
    //      if context is resolved, add node
    private void AddToDoc()
    {
      // Instructions whose hint is still unresolved are dropped before any element is built, so no
      // context elements are created for values that will never be written.
      RemoveNoValueInstructions();  //instructions that have no value in hintList are removed to failed
      while (valueNodeInstructions.Count > 0)
      {
        // Incomplete instructions are taken first, so their context elements exist before the
        // instructions already carrying full context are written.
        ValueNodeInstruction valueInstruct = GetNextInstruction();
        if (!valueInstruct.HasCompleteContext)
        {
          AddContextElements(valueInstruct);
        }
        // An instruction that is still incomplete after AddContextElements had a context add fail,
        // so it is reported rather than written.
        if ((valueInstruct.HasCompleteContext) && (!valueInstruct.IsRootElement))
        {
          AddValueElementToDoc(valueInstruct);
        }
        else if (valueInstruct.IsRootElement)
        {
          AddNodeValueToDocRoot(valueInstruct);
        }
        else
        {
          failedAdd.Add(valueInstruct.QualifiedNodeName + " - failed context add");
        }
        // List.Remove is a no-op when an earlier step has already removed this instruction, for
        // example after a failed context add or a root add.
        valueNodeInstructions.Remove(valueInstruct);
      }

      foreach (KeyValuePair<string, PackageDocumentSub> psubPair in RootPackageDocument.SubDocuments)
      {
        if (psubPair.Value.ExcludeEmptyTree)
        {
          // Walks upward from the sub-document's insertion point and detaches each element left
          // with no children. It stops at the first element that has content or at a tree node
          // with no DocumentNode, so the empty chain above the insertion point is not emitted.
          ParticleTreeNode currentParticle = psubPair.Value.InsertionTreeNode;
          while ((currentParticle.DocumentNode != null) && (!currentParticle.DocumentNode.HasChildNodes))
          {
            if (currentParticle.DocumentNode.ParentNode != null)
            {
              currentParticle.DocumentNode.ParentNode.RemoveChild(currentParticle.DocumentNode);
            }
            currentParticle = currentParticle.ParentNode;
          }
        }
      }
    }

    // get first item in value nodeInstructions list whose context is not root
    // the next linear item in the list is guaranteed to have an ordered instructionlist with
    // at least the context of the count of the returned item in the array
    private ValueNodeInstruction GetNextInstruction()
    {
      foreach (ValueNodeInstruction vni in valueNodeInstructions)
      {
        if (!vni.HasCompleteContext)
        {
          return vni;
        }
      }
      return valueNodeInstructions[0];
    }

    private void RemoveNoValueInstructions()
    {
      List<ValueNodeInstruction> removeList = new List<ValueNodeInstruction>();
      foreach (ValueNodeInstruction vni in valueNodeInstructions)
      {
        if (vni.NeedsValue == true)
        {
          removeList.Add(vni);
        }
      }
      foreach (ValueNodeInstruction vni in removeList)
      {
        valueNodeInstructions.Remove(vni);
      }
    }

    // add one (or more than one if value is a list) element and value to doc
    // as the first item encountered, will not add context to resolved instructions
    // if is a list, subsequent added elements are just repeated
    private void AddValueElementToDoc(ValueNodeInstruction docInstruction)
    {
      bool added = false;
      ParticleTreeNode addedNode = null;
      ContextNodeInstruction lastContext = docInstruction.GetLastResolvedInstruction();

      // A string value yields one element; a List<string> yields one element per item. Only the
      // first item runs the insert or join logic, and later items repeat that element.
      foreach (string val in GetValueList(docInstruction))
      {
        // it is possible to add more than 1 of an actual node, and a feature could contain more than 1 recursive features for which the
        // node will only be added for the first one.
        if (addedNode == null)    // first node (even if feature has features we only add the first node, the rest are just repeats
        {
          // The innermost resolved context decides how the node is attached. A JoinElementName
          // context joins into an existing tree, and anything else inserts into it.
          if (lastContext.ContextElementAddType.Equals(ValueNodeInstruction.JoinElementNameElement))
          {
            added = (docInstruction.IsUnqualified)
              ? RootPackageDocument.JoinUnqualifiedNode(docInstruction.QualifiedNodeName, docInstruction.SearchUri, lastContext.ContextTreeNode, out addedNode)
              : RootPackageDocument.JoinNode(docInstruction.QualifiedNodeName, lastContext.ContextTreeNode, out addedNode);
          }
          else
          {
            added = RootPackageDocument.InsertNode(docInstruction.QualifiedNodeName, lastContext.ContextTreeNode, out addedNode);
          }
          AddXsiAttributesAndValue(added, docInstruction, addedNode, val);

          // update instructions sharing the same context - important for lists, update any others that have same context
          if (added)
          {
            // After the first element is created, any other instruction waiting on the same parent
            // chain is pointed at the new node so it is not created twice.
            foreach (ValueNodeInstruction instruction in valueNodeInstructions)
            {
              if ((instruction != docInstruction) && (instruction.IsSameInstructionContext(docInstruction.QualifiedNodeName, addedNode)))
              {
                instruction.SetSameInstructionContext(addedNode);
              }
            }
          }
        }
        else
        {
          ParticleTreeNode repeatedNode;
          added = RootPackageDocument.AddRepeatedNode(addedNode, out repeatedNode);
          AddXsiAttributesAndValue(added, docInstruction, repeatedNode, val);
        }
      }
      // Only the outcome of the last item is checked, so the instruction is reported once even
      // when it has several values.
      if (!added)
      {
        failedAdd.Add(docInstruction.QualifiedNodeName.ToString());
      }
    }

    // find root-most element in list that does not have a context already - add it to doc
    private void AddNodeValueToDocRoot(ValueNodeInstruction valInstruct)
    {
      bool added = false;
      ParticleTreeNode addedNode = null;

      foreach (string val in GetValueList(valInstruct))
      {
        if (addedNode == null)
        {
          // An empty ReferencedDocumentId, or one equal to the root's id, targets the main
          // document. Any other id is looked up as a sub-document, and if none is found the add
          // fails.
          if ((valInstruct.ReferencedDocumentId.Length == 0) ||
                (valInstruct.ReferencedDocumentId.Equals(RootPackageDocument.DocumentId)))
          {
            added = RootPackageDocument.AddNodeToDoc(valInstruct.QualifiedNodeName, out addedNode);
          }
          else
          {
            PackageDocumentSub pDoc = RootPackageDocument.GetPackageDocument(valInstruct.ReferencedDocumentId)
                                          as PackageDocumentSub;

            if (pDoc != null)
            {
              added = pDoc.AddNodeToDoc(valInstruct.QualifiedNodeName, out addedNode);
            }
          }

          AddXsiAttributesAndValue(added, valInstruct, addedNode, val);
          // update instructions sharing the same context - important for lists, update any others that have same context
          if (added)
          {
            foreach (ValueNodeInstruction instruction in valueNodeInstructions)
            {
              if (instruction.IsSameInstructionContext(valInstruct.QualifiedNodeName, addedNode))
              {
                instruction.SetSameInstructionContext(addedNode);
              }
            }
          }
          // The instruction is removed as soon as its first element is handled, so AddToDoc's
          // later Remove finds nothing to remove.
          valueNodeInstructions.Remove(valInstruct);
        }
        else
        {
          ParticleTreeNode repeatedNode;
          added = RootPackageDocument.AddRepeatedNode( addedNode, out repeatedNode );
          AddXsiAttributesAndValue(added, valInstruct, repeatedNode, val);
        }
        // This check runs inside the loop, so the first failed repeat stops the remaining values.
        if (!added)
        {
          failedAdd.Add(valInstruct.QualifiedNodeName.ToString());
          return;
        }
      }
    }

    // for each resolved context, find element to attach newly added context
    // to. Add all instructions whose contexts are the same as the new context.
    //
    // loop should be

    // get first unresolved context
    // if it is a root-most element then:
    //    call AddContextElementToDocRoot
    //   else:
    //   call AddContextElementToDocSubtree
    // if call returns false:
    //    release valueInstruction, return
    private void AddContextElements(ValueNodeInstruction docInstruct)
    {
      bool added = false;
      ContextNodeInstruction contextInstruct;
      do
      {
        // get first unresolved instruction, if is root then call special root method
        // AddContextElementToDocRoot - if fail, return, if isRoot is false, call 
        // non root AddContextElement - if it fails, exit the loop, if then next context is NOT null
        // loop otherwise exit
        bool isRoot;
        contextInstruct = docInstruct.GetFirstInstructionNeedingContext(out isRoot);
        // Non-short-circuit & and | are harmless here because both operands are plain bools. The
        // loop keeps placing the outermost unresolved context until none remain or one add fails.
        if ((contextInstruct != null) & isRoot)
        {
          added = AddContextElementToDocRoot(docInstruct, contextInstruct, docInstruct.ReferencedDocumentId);
        }
          // find last resolved context and add an unresolved to its tree
        else if (contextInstruct != null)
        {
          ContextNodeInstruction lastResolvedInstruction = docInstruct.GetLastResolvedInstruction();
          added = AddContextElementToDocSubtree(docInstruct, contextInstruct, lastResolvedInstruction);
        }
      } while ((contextInstruct != null) & added);

      // When a context element cannot be added, the instruction is taken out of the work list so
      // AddToDoc does not try it again.
      if (added == false)
      {
        valueNodeInstructions.Remove(docInstruct);
      }
    }

    private bool AddContextElementToDocRoot(ValueNodeInstruction valInstruct, ContextNodeInstruction contextInstruct, string subDocumentName)
    {
      bool added = false;
      ParticleTreeNode addedNode = null;
      // An empty id, or the root's own id, means the main document root; any other id selects a
      // sub-document. If no sub-document has that id, nothing is added and the add fails.
      if ((subDocumentName.Length == 0) || (subDocumentName.Equals(RootPackageDocument.DocumentId)))
      {
        added = RootPackageDocument.AddNodeToDoc(contextInstruct.ContextElementName, out addedNode);
      }
      else
      {
        PackageDocumentSub pSubDoc = RootPackageDocument.GetPackageDocument(valInstruct.ReferencedDocumentId)
                                         as PackageDocumentSub;
        if (pSubDoc != null)
        {
          added = pSubDoc.AddNodeToDoc(contextInstruct.ContextElementName, out addedNode);
        }
      }
      UpdateInstructionsSharingContext(added, valInstruct, contextInstruct, addedNode);
      return added;
    }

    private bool AddContextElementToDocSubtree(ValueNodeInstruction valInstruction, ContextNodeInstruction contextInstruct, ContextNodeInstruction lastContext)
    {
      bool added;
      ParticleTreeNode addedNode;
      if (lastContext.ContextElementAddType.Equals(ValueNodeInstruction.JoinElementNameElement))
      {
        added = RootPackageDocument.JoinNode(contextInstruct.ContextElementName, lastContext.ContextTreeNode, out addedNode);
      }
      else
      {
        added = RootPackageDocument.InsertNode(contextInstruct.ContextElementName, lastContext.ContextTreeNode, out addedNode);
      }
      UpdateInstructionsSharingContext(added, valInstruction, contextInstruct, addedNode);
      return added;
    }

    private void UpdateInstructionsSharingContext(bool nodeAdded, ValueNodeInstruction valInstruct,
    ContextNodeInstruction contextInstruct, ParticleTreeNode newTreeNode)
    {
      List<ValueNodeInstruction> removeInstructions = new List<ValueNodeInstruction>();
      if (nodeAdded)
      {
        // Records the new tree node on the context first, because the sharing checks below read
        // ContextTreeNode from this resolved context.
        contextInstruct.ContextTreeNode = newTreeNode;

        // go through instruction list and update any others that match with this element value
        foreach (ValueNodeInstruction instruction in valueNodeInstructions)
        {
          if (instruction != valInstruct)
          {
            // Other instructions that need the same element reuse the node just created instead of
            // adding a sibling.
            if (instruction.IsSameInstructionContext(valInstruct))
            {
              instruction.SetSameInstructionContext(contextInstruct.ContextTreeNode);
            }
            else if (instruction.IsValueNode(contextInstruct))
            {
              foreach (string val in GetValueList(instruction))
              {
                AddXsiAttributesAndValue(true, instruction, contextInstruct.ContextTreeNode, val);
              }
              removeInstructions.Add(instruction);
            }
          }
        }
      }
      else
      {
        failedAdd.Add(contextInstruct.ContextElementName.ToString());
      }
      foreach (ValueNodeInstruction riInstruct in removeInstructions)
      {
        valueNodeInstructions.Remove(riInstruct);
      }
    }

    private IEnumerable<string> GetValueList(ValueNodeInstruction valInstruct)
    {
      List<string> valuelist;
      // NodeValue must be a string or a List<string>. Any other type, including null, throws.
      string val = valInstruct.NodeValue as string;
      if (val != null)
      {
        valuelist = new List<string> { val };
      }
      else
      {
        valuelist = valInstruct.NodeValue as List<string>;
        if (valuelist == null)
        {
          throw new EapXmlDocumentException("Invalid type sent as xml data");
        }
      }
      return valuelist;
    }

    private void AddXsiAttributesAndValue(bool nodeAdded, ValueNodeInstruction valInstruct, ParticleTreeNode context, string value)
    {
      if (nodeAdded)
      {
        // xsi:nil is added before the value is written, so it is present even when the value is
        // empty.
        if (valInstruct.CreateNilAttribute)
        {
          RootPackageDocument.AddNilAttribute(context);
        }

        //if the value is a mco.. then adding the node will remove the closing tag
        //  if the value is written to the parent of the node being written
        //  use the name of the original node
        //
        //  this assumes the value is in mco format and is coming from a service that might
        //  pass an mco:Response...
        if (valInstruct.ValueFormat.Equals(ValueNodeInstruction.McoXmlFormatValue))
        {
          if (context.DocumentNode.ParentNode != null)
          {
            context.DocumentNode.ParentNode.InnerXml = value;
          }
        }
        else if (valInstruct.ValueFormat.Equals(ValueNodeInstruction.XmlFormatValue))
        {
          // The xml format is parsed as markup. It must be a well-formed fragment, or the InnerXml
          // assignment throws.
          context.DocumentNode.InnerXml = value;
        }
        else
        {
          // A hint of type ArrayListType, matched without regard to case, is also treated as
          // markup. All other values are set as text and escaped.
          if ((valInstruct.DerivedValueHint.HintType != null) &&
              ((string.Compare(valInstruct.DerivedValueHint.HintType, ValueHint.ArrayListType,
                               StringComparison.OrdinalIgnoreCase) == 0)))
          {
            context.DocumentNode.InnerXml = value;
          }
          else
          {
            context.DocumentNode.InnerText = value;
          }
        }
      }
    }

    public List<string> GetFailedElementNames()
    {
      // Returns the live list, so entries added by a later finalize also appear through this
      // reference.
      return failedAdd;
    }

    public XmlNamespaceManager NsMgr
    {
      get { return PackageCreatorDocument.NsMgr; }
    }

    public XPathBuilder PathBuilder { get; private set; }

    public PackageDocumentRoot RootPackageDocument { get; private set; }

    public EapXmlDocument PackageCreatorDocument { get; private set; }

    public string CreatorUri { get; private set; }

    // for testing
    public string CreatedDocumentString
    {
      get { return RootPackageDocument.CreatedXmlDoc.OuterXml; }
    }
  }
}   // end namespace
