using System.Xml;
using System.Xml.Schema;

namespace EapXmlRepository
{
  /// <summary>
  /// Class that represents a node in the SchemaParticle tree.
  /// This allows for an XML Infoset tree to be built after the SchemaParticle tree.
  /// </summary>
  public class ParticleTreeNode
  {
    private XmlSchemaObject schemaParticle = null;
    private XmlNode docNode = null;
    private ParticleTreeNode parentTreeNode = null;
    /// <summary>
    /// Defaults to false, so a node counts as a real parent unless it is marked as a placeholder.
    /// </summary>
    private bool appendedParent;
    /// <summary>
    /// Class constructor.
    /// </summary>
    public ParticleTreeNode(XmlSchemaObject sp)
    {
      // The parent and document node stay null until set through the properties.
      this.schemaParticle = sp;
    }

    /// <summary>
    /// Class constructor.
    /// </summary>
    public ParticleTreeNode()
    {

    }

    /// <summary>
    /// Class constructor.
    /// </summary>
    public ParticleTreeNode(ParticleTreeNode cp)
    {
      // Copies the schema particle, parent link and placeholder flag, but not DocumentNode, so the
      // copy starts with no document node. A null cp throws NullReferenceException.
      this.schemaParticle = cp.SchemaParticle;
      this.parentTreeNode = cp.ParentNode;
      this.appendedParent = cp.IsAppendedParent;
    }

    /// <summary>
    /// The schema particle.
    /// </summary>
    public XmlSchemaObject SchemaParticle
    {
      get { return this.schemaParticle; }
      set { this.schemaParticle = value; }
    }
    /// <summary>
    /// The XML Document Infoset Node.
    /// </summary>
    public XmlNode DocumentNode
    {
      get { return this.docNode; }
      set { this.docNode = value; }
    }

    /// <summary>
    /// The parent tree node in the SchemaParticle/XML Infoset.
    /// </summary>
    public ParticleTreeNode ParentNode
    {
      get { return this.parentTreeNode; }
      set { this.parentTreeNode = value; }
    }

    /// <summary>
    /// Set if this node is a dummy parent node used as a place holder for the SchemaParticle model.
    /// This property is used to determine when the stack has popped back up to the true parent node.
    /// </summary>
    public bool IsAppendedParent
    {
      set { this.appendedParent = value; }
      get { return this.appendedParent; }
    }


  }
}
