namespace Obtanix.Servlink.Telephone {
   using System;

   /// <summary>Delegate implemented by the Line class to receive TAPI events</summary>
   internal delegate void TapiEventCallback(TapiEvent dwMessage, IntPtr dwParam1, IntPtr dwParam2, IntPtr dwParam3);
}
