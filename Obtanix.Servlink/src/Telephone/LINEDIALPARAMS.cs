/*
 * Sequential layout keeps the four dial-timing ints in declared order for passing to native TAPI.
 */
namespace Obtanix.Servlink.Telephone {
   using System.Runtime.InteropServices;

   /// <summary>LINEDIALPARAMS</summary>
   [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
   internal struct LINEDIALPARAMS {
      internal int dwDialPause;
      internal int dwDialSpeed;
      internal int dwDigitDuration;
      internal int dwWaitForDialtone;
   }
}
