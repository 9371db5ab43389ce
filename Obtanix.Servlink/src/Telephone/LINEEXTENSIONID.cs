/*
 * Four sequential ints hold a 128-bit extension identifier in the order native code expects.
 */
namespace Obtanix.Servlink.Telephone {
   using System.Runtime.InteropServices;

   /// <summary>LINEEXTENSIONID</summary>
   [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
   internal struct LINEEXTENSIONID {
      internal int dwExtensionID0;
      internal int dwExtensionID1;
      internal int dwExtensionID2;
      internal int dwExtensionID3;
   }
}
