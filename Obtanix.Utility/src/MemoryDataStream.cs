using System.IO;

namespace Obtanix.Utility
{
    /// <summary>
    /// A DataStream over a byte array, read from its start; writes go into the array itself.
    /// </summary>
    public class MemoryDataStream : DataStream
    {
        public MemoryDataStream( byte[] data, bool writable, bool leastSignificantByteFirst )
            : base( new MemoryStream( data, writable ), leastSignificantByteFirst )
        {
        }
    }
}
