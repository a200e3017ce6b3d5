/*
 * Describes a context element that a sub-document must add, by its add type and name, and holds
 * the tree node where it was placed; IsResolved turns true once that node is set.
 */
using System.Xml;

namespace EapXmlRepository
{
    public class ContextNodeInstruction
    {
        public string ContextElementAddType { get; set; }
        public XmlQualifiedName ContextElementName { get; set; }

        public bool IsResolved
        {
            get
            {
                if (ContextTreeNode == null)
                {
                    return false;
                }
                return true;
            }
        }

        public ParticleTreeNode ContextTreeNode { get; set; }

    }
}
