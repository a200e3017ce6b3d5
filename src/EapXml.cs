using System;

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
}
