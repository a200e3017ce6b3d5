using System.IO;

namespace EapXmlRepository
{
    /// <summary>
    /// A text reader over an embedded resource stream; closing it closes the resource stream.
    /// </summary>
    public class EapXmlStream : StreamReader
    {
        public EapXmlStream(Stream resourceStream)
            : base(resourceStream)
        {
        }
    }
}
