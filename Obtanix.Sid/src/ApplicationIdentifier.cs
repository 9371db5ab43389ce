/*
 * Holds an application id string and a file extension, serializable both through Newtonsoft.Json
 * opt-in fields and through ISerializable. Equality and hashing use only the id, compared
 * case-insensitively under the invariant culture, so identifiers that differ only in extension or
 * letter case are equal. FilenameStringConverter links the two forms: CreateFromSidFile decodes an
 * encoded name, and the filename properties encode the id again.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid
{
    [Serializable]
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ApplicationIdentifier : ISerializable
    {
        [JsonProperty(PropertyName = "AppIdString")]
        private string _appIdString = string.Empty;

        [JsonProperty(PropertyName = "FileExtension")]
        private string _fileExtension = string.Empty;

        [JsonConstructor]
        public ApplicationIdentifier()
        {}

        public ApplicationIdentifier(string applicationId, string fileExtension)
        {
            _appIdString = applicationId;
            _fileExtension = fileExtension;
        }

        public static ApplicationIdentifier CreateFromSidFile(string encodedName, string fileExtension)
        {
            return new ApplicationIdentifier(FilenameStringConverter.Decode(encodedName), fileExtension);
        }

        /// <summary>
        /// Deserialization constructor; data without a _fileExtension entry gets ".sid", so only
        /// the id key must be present.
        /// </summary>
        public ApplicationIdentifier(SerializationInfo info, StreamingContext context)
        {
            _appIdString = info.GetString("_appIdString");
            _fileExtension = info.Exists("_fileExtension") ? info.GetString("_fileExtension") : ".sid";
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("_appIdString", _appIdString);
            info.AddValue("_fileExtension", _fileExtension);
        }

        public override string ToString()
        {
            return _appIdString;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ApplicationIdentifier sidApplicationId))
            {
                return false;
            }
            return string.Equals(_appIdString, sidApplicationId._appIdString, StringComparison.InvariantCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Uses the same comparer as Equals, so identifiers that compare equal also hash alike.
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(_appIdString);
        }

        public string AsFilenameWithoutExtension
        {
            get { return FilenameStringConverter.Encode(_appIdString); }
        }

        public string AsFilename
        {
            // Example: id "a:b" with extension ".sid" gives "a%3ab.sid", because ':' is replaced
            // by its encoded form.
            get { return FilenameStringConverter.Encode(_appIdString) + _fileExtension; }
        }
    }
}
