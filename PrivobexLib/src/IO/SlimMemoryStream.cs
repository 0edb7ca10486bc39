using System.IO;

namespace Privobex.IO
{
    /// <summary>
    /// An in-memory stream whose contents are read back with ToArray.
    /// </summary>
    public sealed class SlimMemoryStream : MemoryStream
    {
    }
}
