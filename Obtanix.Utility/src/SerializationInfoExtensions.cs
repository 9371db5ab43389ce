using System;
using System.Runtime.Serialization;
using System.Linq;

namespace Obtanix.Utility
{
    public static class SerializationInfoExtensions
    {
        /// <summary>
        ///     Retrieves a serialized member of an object of type T
        /// </summary>
        /// <typeparam name="T">Template defines type of object to return</typeparam>
        /// <param name="info">Serialized stream</param>
        /// <param name="memberName">Name of the serialized member</param>
        /// <returns>Deserialized member</returns>
        public static T Get< T >( this SerializationInfo info, string memberName )
        {
            return ( T )info.GetValue( memberName, typeof( T ) );
        }

        /// <summary>
        ///     Gets a member if it is able to be deserialized
        /// </summary>
        /// <typeparam name="T">Template defines type of object to return</typeparam>
        /// <param name="info">Serialized stream</param>
        /// <param name="memberName">Name of the serialized member</param>
        /// <param name="member">If return is true, member is assigned deserialized object, unchanged otherwise.</param>
        /// <returns>False if member is not in the object being deserialized</returns>
        public static bool TryGet< T >( this SerializationInfo info, string memberName, ref T member )
        {
            if ( !info.CanGetValue( memberName, typeof( T ) ) )
            {
                return false;
            }

            member = info.Get< T >( memberName );
            return true;
        }

        /// <summary>
        ///     Checks to see if a name exists in serialized information
        /// </summary>
        /// <param name="info">serialized information</param>
        /// <param name="member">serialied object name</param>
        /// <returns>true if the member is in the serialized information, false otherwise</returns>
        public static bool Exists( this SerializationInfo info, string member )
        {
            foreach ( SerializationEntry entry in info )
            {
                if ( entry.Name.Equals( member ) )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Checks to see if a name exists in serialized information and if its the right type.
        /// </summary>
        /// <param name="info">serialized information</param>
        /// <param name="member">serialied object name</param>
        /// <param name="type">type of the member being serialized or one of its base Types.</param>
        /// <returns>true if the member is in the serialized information and member is of the type specified, false otherwise</returns>
        public static bool CanGetValue( this SerializationInfo info, string member, Type type )
        {
            foreach ( SerializationEntry entry in info )
            {
                if ( !entry.Name.Equals( member ) )
                {
                    continue;
                }

                Type entryType = entry.ObjectType;
                return ( ( entry.Value == null && ( !type.IsValueType || Nullable.GetUnderlyingType( type ) != null ) ) || ( entryType == type ) || ( entryType.GetInterfaces().Contains( type ) ) || entryType.IsSubclassOf( type ) );
            }

            return false;
        }
    }
}
