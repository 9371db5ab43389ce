/*
 * Holds one TAPI line message. The IntPtr fields are pointer-sized, so the layout matches native
 * code on both 32- and 64-bit processes.
 */
namespace Obtanix.Servlink.Telephone {
   using System;
   using System.Runtime.InteropServices;

   /// <summary>TAPI event structure</summary>
   [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
   internal struct LINEMESSAGE {
      internal IntPtr hDevice;
      internal TapiEvent dwMessageID;
      internal IntPtr dwCallbackInstance;
      internal IntPtr dwParam1;
      internal IntPtr dwParam2;
      internal IntPtr dwParam3;
   }
}
