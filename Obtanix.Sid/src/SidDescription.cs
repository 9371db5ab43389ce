/*
 * Pairs a SID specification string with an application description. The pair supports binary
 * serialization, Json.NET serialization through the private fields, and value equality. Both
 * fields start as empty strings, but the constructors and setters accept null.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Obtanix.Sid
{
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class SidDescription : ISerializable
    {
        [JsonProperty(PropertyName = "SidSpecification")]
        private string _sidSpecification = string.Empty;

        [JsonProperty(PropertyName = "AppDescription")]
        private string _appDescription = string.Empty;

        public SidDescription(string sidSpecification, string appDescription)
        {
            _sidSpecification = sidSpecification;
            _appDescription = appDescription;
        }

        [JsonConstructor]
        public SidDescription()
        {
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("_sidSpecification", _sidSpecification);
            info.AddValue("_appDescription", _appDescription);
        }

        public SidDescription(SerializationInfo info, StreamingContext context)
        {
            // The entry names match the keys written by GetObjectData.
            _sidSpecification = (string)info.GetValue("_sidSpecification", typeof(string));
            _appDescription = (string)info.GetValue("_appDescription", typeof(string));
        }

        public string SidSpecification { get => _sidSpecification; set => _sidSpecification = value; }
        public string ApplicationDescription { get => _appDescription; set => _appDescription = value; }

        /// <summary>
        /// Equal when both strings match by ordinal comparison. Any other type, or null, gives
        /// false.
        /// </summary>
        public override bool Equals(object other)
        {
            if(!(other is SidDescription otherSidDescription))
            {
                return false;
            }

            return SidSpecification.Equals(otherSidDescription.SidSpecification) &&
                ApplicationDescription.Equals(otherSidDescription.ApplicationDescription);
        }

        public override int GetHashCode()
        {
            // XORs the two hashes, counting null as 0, so equal objects hash alike. Swapped
            // values, such as ("a","b") and ("b","a"), also hash alike.
            return (_sidSpecification?.GetHashCode() ?? 0) ^ (_appDescription?.GetHashCode() ?? 0);
        }
    }
}
