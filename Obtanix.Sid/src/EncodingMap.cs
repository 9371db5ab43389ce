using System;
using System.Collections.Specialized;
using System.Text;

namespace Obtanix.Sid
{
    /// <summary>
    /// Maps string represetations of encodings into Encoding types.
    /// </summary>
    public static class EncodingMap 
    {
        /// <summary>
        /// Hash of Encoding type strings.
        /// </summary>
        private static readonly ListDictionary _encodingMap; 

        /// <summary>
        /// Static constructor.  Populate the list of encodings.
        /// </summary>
        static EncodingMap()
        {
            _encodingMap = new ListDictionary {
                {"ASCII", Encoding.ASCII},
                {"UTF-8", new UTF8Encoding(false, true)},
                {"UTF-16LE", new UnicodeEncoding(false, false)},
                {"UTF-16BE", new UnicodeEncoding(true, false)},
                {"UTF-8 BOM", new UTF8Encoding(true, true)},
                {"UTF-16LE BOM", new UnicodeEncoding(false, true)},
                {"UTF-16BE BOM", new UnicodeEncoding(true, true)}
            };
        }

        /// <summary>
        /// Gets an encoding for a string representation.
        /// </summary>
        /// <param name="encodingString">String representation of encoding.</param>
        /// <returns>Encoding type.</returns>
        /// <exception cref="FormatException">Encoding type is not recognized.  Add it to the list if supported.</exception>
        public static Encoding GetEncoding(string encodingString)
        {
            var encoding = (Encoding)_encodingMap[encodingString];
            if (encoding == null)
                throw new FormatException(string.Format("Encoding ({0}) not supported.", encodingString));
            return encoding;
        }

        /// <summary>
        /// Get a string representation of the Encoding.
        /// </summary>
        /// <param name="encoding">Encoding type</param>
        /// <returns>string representation</returns>
        public static string GetEncodingString(Encoding encoding)
        {
            // An encoding from the map itself gets its own name, byte order mark included; any
            // other encoding gets the first name with its code page.
            foreach (System.Collections.DictionaryEntry entry in _encodingMap)
            {
                if (entry.Value.Equals(encoding))
                    return (string)entry.Key;
            }
            foreach (System.Collections.DictionaryEntry entry in _encodingMap)
            {
                if (((Encoding)entry.Value).CodePage == encoding.CodePage)
                    return (string)entry.Key;
            }
            return String.Empty;
        }

        /// <summary>
        /// Get the enumerator for all the encoding type names.
        /// </summary>
        public static System.Collections.IEnumerator Names
        {
            get { return _encodingMap.Keys.GetEnumerator(); }
        }
    }
}
