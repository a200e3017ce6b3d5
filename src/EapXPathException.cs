/*
 * Defines a serializable exception that carries a message and wraps an inner exception.
 */
using System;

namespace EapXmlRepository
{
  [Serializable]
  public class EapXPathException : Exception
  {
    public EapXPathException
    (string message, Exception innerException)
      : base(message, innerException) { }
  }
}
