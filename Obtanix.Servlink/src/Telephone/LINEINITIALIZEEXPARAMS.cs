/*
 * Sequential layout for native initialization parameters. The IntPtr hEvent makes the struct size
 * depend on process bitness.
 */
namespace Obtanix.Servlink.Telephone {
   using System;
   using System.Runtime.InteropServices;

   /// <summary>LINEINITIALIZEEXPARAMS</summary>
   [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
   internal struct LINEINITIALIZEEXPARAMS {
      internal int dwTotalSize;
      internal int dwNeededSize;
      internal int dwUsedSize;
      internal int dwOptions;
      internal IntPtr hEvent;
      internal int dwCompletionKey;
   }
}
