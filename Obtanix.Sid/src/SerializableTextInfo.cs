/*
 * Reads the language id from binary-serialized text info data. The id is kept only if a
 * CultureInfo accepts it; otherwise the invariant culture's LCID is used.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obtanix.Sid
{
    [Serializable]
    public class SerializableTextInfo : ISerializable
    {
        public int LanguageId { get; private set; }

        public SerializableTextInfo(SerializationInfo info, StreamingContext context)
        {
            // GetInt32 throws if the entry is missing, and that exception is not caught below.
            var langId = info.GetInt32("m_win32LangID");

            try
            {
                var _ = new CultureInfo(langId);
                LanguageId = langId;
            }
            catch
            {
                LanguageId = CultureInfo.InvariantCulture.LCID;
            }
        }
        
        /// <summary>
        /// Adds no values; the type is used only when reading.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }
    }
}
