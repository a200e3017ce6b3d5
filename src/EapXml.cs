using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace EapXmlRepository
{
    [Serializable]
    public class EapXmlException : Exception
    {
        public EapXmlException()
        {
        }

        public EapXmlException(string message)
            : base(message)
        {
        }

		public EapXmlException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// Deserialization calls this constructor; without it, a serialized EapXmlException cannot
		/// be rebuilt.
		/// </summary>
		protected EapXmlException(
		  System.Runtime.Serialization.SerializationInfo info,
		  System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}

	/// <summary>
	/// Derives from Exception, not EapXmlException, so catching EapXmlException misses it.
	/// </summary>
	[Serializable]
	public class EapXmlDocumentException : Exception
	{
		public EapXmlDocumentException(string message)
			: base(message)
		{
		}

		public EapXmlDocumentException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	/// <summary>
	/// Reader, schema and resource helpers shared by the document loaders.
	/// </summary>
	public static class EapXml
	{
		/// <summary>
		/// Filter of the loaders' catch blocks: no failure is handled there, so each one reaches
		/// the caller.
		/// </summary>
		public static bool HandledDocumentException(Exception ex)
		{
			return false;
		}

		/// <summary>
		/// An XmlReader over a TextReader; with a schema set it validates, and an invalid document
		/// throws EapXmlDocumentException.
		/// </summary>
		public static XmlReader LoadXmlReader(object input, XmlSchemaSet schemas)
		{
			var settings = new XmlReaderSettings();
			if (schemas != null)
			{
				settings.ValidationType = ValidationType.Schema;
				settings.Schemas = schemas;
				settings.ValidationEventHandler += EapXmlDocument.DocValidationHandler;
			}
			return XmlReader.Create((TextReader)input, settings);
		}

		/// <summary>
		/// Opens the manifest resource of the caller's assembly that is named by fileName.
		/// </summary>
		public static EapXmlStream GetResourceStream(object caller, string fileName)
		{
			var assembly = caller.GetType().Assembly;
			string name = assembly.GetManifestResourceNames().FirstOrDefault(
				n => n == fileName || n.EndsWith("." + fileName));
			if (name == null)
			{
				throw new EapXmlDocumentException("Resource not found: " + fileName);
			}
			return new EapXmlStream(assembly.GetManifestResourceStream(name));
		}

		/// <summary>
		/// Reads each TextReader as a schema into a new set and compiles it; a schema error throws
		/// EapXmlDocumentException.
		/// </summary>
		public static XmlSchemaSet LoadSchemaSet(params object[] inputs)
		{
			var schemaSet = new XmlSchemaSet();
			schemaSet.ValidationEventHandler += EapXmlDocument.DocValidationHandler;
			foreach (object input in inputs)
			{
				schemaSet.Add(XmlSchema.Read((TextReader)input, EapXmlDocument.DocValidationHandler));
			}
			schemaSet.Compile();
			return schemaSet;
		}
	}
}
