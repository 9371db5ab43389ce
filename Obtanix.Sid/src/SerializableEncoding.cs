/*
 * Carries a text encoding through binary and Json.NET serialization as a code page number.
 * Restoring maps the number back through SetIncoding. SetIncoding knows only UTF-16
 * (Encoding.Unicode), UTF-8 and ASCII, and maps any other code page to ASCII. An encoding passed
 * to the constructor is held as given until a serialization round trip.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System.Text;
using Obtanix.Utility;

namespace Obtanix.Sid
{
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class SerializableEncoding : ISerializable
    {
        private Encoding _encoding;

        [JsonProperty(PropertyName = "CodePage")]
        private int _codePage;

        public SerializableEncoding(Encoding encoding)
        {
            _encoding = encoding;
            _codePage = _encoding.CodePage;
        }

        [JsonConstructor]
        public SerializableEncoding()
        {
        }

        /// <summary>
        /// Both keys are checked; when both are present, m_codePage is applied last and wins. If
        /// neither is present, _encoding stays null after this constructor.
        /// </summary>
        public SerializableEncoding(SerializationInfo info, StreamingContext context)
        {
            if (info.CanGetValue("_codePage", typeof(int)))
            {
                SetIncoding(info.Get<int>("_codePage"));
            }

            if (info.CanGetValue("m_codePage", typeof(int)))
            {
                SetIncoding(info.Get<int>("m_codePage"));
            }
        }

        [OnDeserialized]
        public void Deserialized(StreamingContext context)
        {
            // Json.NET fills only _codePage, so the encoding is rebuilt from it. An encoding that
            // is already set is left alone.
            if (_encoding == null)
            {
                SetIncoding(_codePage);
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes under _codePage, the key the binary constructor checks first.
            info.AddValue("_codePage", _encoding.CodePage);
        }

        public Encoding GetEncoding()
        {
            return _encoding;
        }

        /// <summary>
        /// Examples: 1200 maps to Encoding.Unicode and 65001 maps to UTF-8. 1252 maps to ASCII and
        /// rewrites _codePage to 20127, so the stored number always matches the chosen encoding.
        /// </summary>
        private void SetIncoding(int codePage)
        {
            if (codePage == Encoding.Unicode.CodePage)
            {
                _encoding = Encoding.Unicode;
                _codePage = _encoding.CodePage;
            }
            else if (codePage == Encoding.UTF8.CodePage)
            {

                _encoding = Encoding.UTF8;
                _codePage = _encoding.CodePage;
            }
            else
            {
                _encoding = Encoding.ASCII;
                _codePage = _encoding.CodePage;
            }
        }
    }
}
