/*
 * Carries a culture through binary and Json.NET serialization by storing only its LCID. Every path
 * that sets the id tests it by constructing a CultureInfo and falls back to the invariant
 * culture's LCID if that fails. Binary data may hold either a _languageId entry or a textInfo
 * entry read through SerializableTextInfo. Json.NET fills the field through the parameterless
 * constructor, and the OnDeserialized hook then validates it.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid
{
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class SerializableCultureInfo : ISerializable
    {
        [JsonProperty(PropertyName = "LanguageId")]
        private int _languageId;

        /// <summary>
        /// Set only by the Json constructor, so the OnDeserialized hook validates only Json-filled
        /// ids; the binary constructor validates on its own.
        /// </summary>
        private bool _usingJsonDeserialization;

        public SerializableCultureInfo(CultureInfo cultureInfo)
        {
            // A null culture yields the invariant culture's LCID.
            _languageId = cultureInfo?.LCID ?? CultureInfo.InvariantCulture.LCID;
            EnsureValidLanguageId();
        }

        [JsonConstructor]
        public SerializableCultureInfo()
        {
            _usingJsonDeserialization = true;
        }

        public SerializableCultureInfo(SerializationInfo info, StreamingContext context)
        {
            if (info.CanGetValue("_languageId", typeof(int)))
            {
                _languageId = info.Get<int>("_languageId");
            }
            else
            {
                // Used when the data has no _languageId entry; the language id is taken from the
                // textInfo entry instead.
                var textInfo = info.Get<SerializableTextInfo>("textInfo");
                _languageId = textInfo.LanguageId;
            }
            
            EnsureValidLanguageId();
        }

        [OnDeserialized]
        public void Deserialized(StreamingContext context)
        {
            if (_usingJsonDeserialization)
            {
                EnsureValidLanguageId();
            }
        }

        private void EnsureValidLanguageId()
        {
            try
            {
                // The instance is discarded; it is built only to test whether the id is accepted.
                var _ = new CultureInfo(_languageId);
            }
            catch (CultureNotFoundException)
            {
                _languageId = CultureInfo.InvariantCulture.LCID;
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("_languageId", _languageId);
        }

        /// <summary>
        /// Builds a new CultureInfo on each call from the stored id.
        /// </summary>
        public CultureInfo GetCultureInfo()
        {
            return new CultureInfo(_languageId);
        }
    }
}
