/*
 * Checks Exists and CanGetValue against a SerializationInfo built by hand with one string entry,
 * Name, without running any formatter. Each test asserts that the present name is found and an
 * absent one is not.
 */
using System;
using NUnit.Framework;
using System.Runtime.Serialization;

namespace Obtanix.Utility
{
    [ TestFixture ]
    internal class SerializationInfoExtensionsTest
    {
        /// <summary>
        /// Used only as the target type passed to the SerializationInfo constructor; its property
        /// is never set.
        /// </summary>
        [Serializable]
        private class TestClass
        {
            public string Name { get; set; }
        }

        [ Test ]
        public void TestExists()
        {
            var formatter = new FormatterConverter();
            var info = new SerializationInfo( typeof( TestClass ), formatter );

            info.AddValue( "Name", "testName" );
            Assert.IsTrue( info.Exists( "Name" ), "Name was not found in SerializationInfo" );
            Assert.IsFalse( info.Exists( "Dummy" ), "Dummy was found in SerializationInfo" );
        }

        [ Test ]
        public void TestCanGetValue()
        {
            var formatter = new FormatterConverter();
            var info = new SerializationInfo( typeof( TestClass ), formatter );

            info.AddValue( "Name", "testName" );
            Assert.IsTrue( info.CanGetValue( "Name", typeof( string ) ), "Name was not found in SerializationInfo" );
            Assert.IsFalse( info.CanGetValue( "Dummy", typeof( string ) ), "Dummy was found in SerializationInfo" );
        }
    }
}
