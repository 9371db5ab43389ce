/*
 * Describes an integer data type that also carries a name for each bit, kept through both JSON and
 * binary serialization. Two instances are equal only when they have the same bit names in the same
 * order and the base IntegerDescriptor parts are also equal. The hash comes from the base alone.
 */
namespace Obtanix.Sid.Descriptors
{
    using Newtonsoft.Json;
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class BitVectorDescriptor : IntegerDescriptor
    {
        [JsonProperty(PropertyName = "BitNames")]
        private readonly ParameterName[] _bitNames;

        [JsonConstructor]
        private BitVectorDescriptor()
        {
            // for use in Json serialization
        }

        public BitVectorDescriptor(int size, bool isSigned, ParameterName[] bitNames)
            : base(size, isSigned)
        {
            // The caller's array reference is stored as is, and BitNames returns that same array,
            // so any change to it is seen by this descriptor.
            _bitNames = bitNames;
        }

        #region Backwards compatibility for serialization in old builds
        protected BitVectorDescriptor(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _bitNames = (ParameterName[])info.GetValue("_bitNames", typeof(ParameterName[]));
        }
        #endregion

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("_bitNames", _bitNames);
        }

        public ParameterName[] BitNames
        {
            get { return _bitNames; }
        }

        public override string ToString()
        {
            return string.Format("BitVector - Size: {0}, Bit Name Count: {1}", Size, _bitNames.Length);
        }

        public override bool Equals(object obj)
        {
            // An instance compared with itself returns true at once, without walking the names.
            if (obj == this)
            {
                return true;
            }

            var bitVectorDescriptor = obj as BitVectorDescriptor;
            if ((null == bitVectorDescriptor) || _bitNames.Length != bitVectorDescriptor._bitNames.Length)
            {
                return false;
            }

            for (var index = 0; index < _bitNames.Length; index++)
            {
                // The static Equals compares each pair of names and treats two nulls as equal.
                if (!Equals(_bitNames[index], bitVectorDescriptor._bitNames[index]))
                {
                    return false;
                }
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Bit names are left out of the hash, so instances that differ only in names share a
            // hash and Equals tells them apart.
            return base.GetHashCode();
        }
    }
}
