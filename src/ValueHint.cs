/*
 * Holds the value of one node instruction, or the recipe for that value. One constructor takes a
 * literal value and is resolved at once. The other reads Hint and Parameter children from the
 * description and then either generates a value or rewrites the hint name into a lookup key.
 * HintValue's setter marks the hint resolved when a value arrives later.
 */
using System.Collections.Generic;
using System.Xml.XPath;

namespace EapXmlRepository
{
    public class ValueHint
    {
        // Value hint elements
        private const string HintElement = "Hint";
        public const string HintTypeAttribute = "HintType";
        public const string StringListHintType = "StringListType";
        public const string EmptyStringHintType = "EmptyStringType";
        public const string ArrayListType = "ArrayListType";
        private const string CreateGuidValue = "CreateGuid";
        public const string NodeNameHint = "NodeName";
        public const string SubdocNodeNameHint = "SubdocNodeName";
        private const string PackagerCreatedHintType = "PackagerCreatedHint";
        private const string PackagerCreatedValueType = "PackagerCreatedValue";
        private const string ParameterElement = "Parameter";
        private const string ParameterTypeAttribute = "ParameterType";

        /// <summary>
        /// Parameter text, keyed by its ParameterType attribute.
        /// </summary>
        private readonly Dictionary<string, string> paramMap = new Dictionary<string, string>();

        public ValueHint(object nodeValue, string subDocName)
        {
            IsResolved = true;
            resolvedVal = nodeValue;
            docName = subDocName;
        }

        public ValueHint(XPathNavigator derivedValNav, string creatorUri, 
            ValueNodeInstruction parentInstruction, string subDocName)
        {
            docName = subDocName;
            InitDerivedValue(derivedValNav, creatorUri, parentInstruction);
        }

        /// <summary>
        /// Element names are matched by local name only. A later Hint replaces an earlier one's
        /// name, and also its type when it carries a HintType. The navigator is left on the last
        /// child element, not moved back to its starting element.
        /// </summary>
        private void InitDerivedValue(XPathNavigator derivedValNav, string creatorUri, ValueNodeInstruction parentInstruction)
        {
            if (derivedValNav.MoveToChild(XPathNodeType.Element))
            {
                do
                {
                    if (derivedValNav.LocalName.Equals(HintElement))
                    {
                        HintName = derivedValNav.Value;
                        if (derivedValNav.MoveToAttribute(HintTypeAttribute, creatorUri))
                        {
                            HintType = derivedValNav.Value;
                            derivedValNav.MoveToParent();
                        }
                    }
                    else if (derivedValNav.LocalName.Equals(ParameterElement))
                    {
                        string tmpValue = derivedValNav.Value;
                        // A Parameter without a ParameterType attribute is passed over. A
                        // repeated key makes Add throw.
                        if (derivedValNav.MoveToAttribute(ParameterTypeAttribute, creatorUri))
                        {
                            paramMap.Add(derivedValNav.Value, tmpValue);
                            derivedValNav.MoveToParent();
                        }
                    }
                } while (derivedValNav.MoveToNext(XPathNodeType.Element));

                // HintType is null when no Hint carried a HintType attribute; nothing is
                // generated then.
                if (PackagerCreatedValueType.Equals(HintType))
                {
                    // HintType is only ever set together with HintName, so both generators can
                    // call HintName.Equals.
                    GeneratePackagerValue();
                }
                else if (PackagerCreatedHintType.Equals(HintType))
                {
                    GeneratePackagerHint(parentInstruction);
                }
            }
        }

        /// <summary>
        /// Only CreateGuid is recognised; any other name leaves the hint unresolved.
        /// </summary>
        private void GeneratePackagerValue()
        {
            if (HintName.Equals(CreateGuidValue))
            {
                // Guid's default format gives 32 hex digits in hyphenated groups after the
                // urn:uuid: prefix.
                HintValue = "urn:uuid:" + System.Guid.NewGuid();
                IsResolved = true;
            }
        }

        /// <summary>
        /// Turns the hint into a key: the old hint name becomes HintType, and HintName becomes the
        /// node's local name plus a suffix. For node Item with hint NodeName and context elements A
        /// and B the key is ItemAB; with SubdocNodeName and sub-document Part it is ItemPart; any
        /// other hint name leaves just Item.
        /// </summary>
        private void GeneratePackagerHint(ValueNodeInstruction parentInstruction)
        {
            string tmpValue = parentInstruction.QualifiedNodeName.Name;
            HintType = HintName;

            if (HintName.Equals(NodeNameHint))
            {
                foreach (ContextNodeInstruction contextInstruction in parentInstruction.ContextInstructionList)
                {
                    tmpValue += contextInstruction.ContextElementName.Name;
                }
            }
            else if (HintName.Equals(SubdocNodeNameHint))
            {
                // A null docName appends nothing.
                tmpValue += docName;
            }

            HintName = tmpValue;
        }

        /// <summary>
        /// Returns null for a parameter that was not given.
        /// </summary>
        public string GetParameterValue(string paramKey)
        {
            string pVal;
            paramMap.TryGetValue(paramKey, out pVal);
            return pVal;
        }

        public string HintType { get; set; }

        public string HintName { get; set; }
        private readonly string docName;

        private object resolvedVal;
        /// <summary>
        /// Setting a value, null included, marks the hint resolved.
        /// </summary>
        public object HintValue 
        {
            get{return resolvedVal;}
            set{resolvedVal = value; IsResolved = true;}
        }

        public bool IsResolved { get; private set; }
    }
}
