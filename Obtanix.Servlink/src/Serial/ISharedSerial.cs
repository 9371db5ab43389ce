/*
 * Declares the WCF contract for a session-based shared serial service and the callback interface
 * the service uses to push events back to the client. A session is required, so the calls on one
 * channel share server-side state: a session is opened on a serial port or a telephone line, used,
 * and then closed or reconnected. ExchangeMessages returns nothing to the caller. Replies,
 * connection changes, diagnostics and call-status changes arrive through the one-way
 * ISharedSerialCallback methods.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;

namespace Obtanix.Servlink.Serial {
   /// <summary>
   /// Registers Win32Exception as a known type so the serializer can carry it in the service's
   /// messages.
   /// </summary>
   [ServiceKnownType(typeof(Win32Exception))]
   [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ISharedSerialCallback))]
   public interface ISharedSerial {
      /// <summary>
      /// One-way, so the client sends it without waiting for a reply.
      /// </summary>
      [OperationContract(IsOneWay = true)]
      void HeartBeat();

      /// <summary>
      /// Multiple candidate baud rates are passed as an array.
      /// </summary>
      [OperationContract]
      void OpenSession(string portName, int[] baudRates);

      [OperationContract]
      void OpenTelephoneSession(string lineName, string telephoneNumber);

      [OperationContract]
      void CloseSession();

      [OperationContract]
      void ReconnectSession();

      /// <summary>
      /// The exchangeId matches the one in ExchangeMessagesCompleted, so a client can pair each
      /// reply with its request.
      /// </summary>
      [OperationContract]
      void ExchangeMessages(ushort exchangeId, byte[] requestMessage, float maxResponseSeconds, byte maxRetryCount, ushort priority);

      /// <summary>
      /// Takes a batch of exchange ids, so several exchanges can be cancelled in one call.
      /// </summary>
      [OperationContract]
      void AbortMessageExchanges(ushort[] exchangeIds);
   }

   enum MessageExchangeCalls { 
      Send,
      Resend
   }

   [ServiceContract]
   public interface ISharedSerialCallback {
      /// <summary>
      /// Every callback operation is one-way, so the service never blocks waiting for the client to
      /// handle an event.
      /// </summary>
      [OperationContract(IsOneWay = true)]
      void Connected(bool isOwner, byte maxExchangeCount, ushort maxDeviceInByteCount, ushort maxDeviceOutByteCount);
      [OperationContract(IsOneWay = true)]
      void Reconnecting();
      [OperationContract(IsOneWay = true)]
      void ExchangeMessagesCompleted(ushort exchangeId, byte[] replyMessage, DateTime whenCompleted);
      [OperationContract(IsOneWay = true)]
      void DiagnosticEvent(DiagnosticEventEnum type, string message);
      [OperationContract(IsOneWay = true)]
      void BaudRateChanged(int baudRate);
      [OperationContract(IsOneWay = true)]
      void OwnershipAcquired();
      [OperationContract(IsOneWay = true)]
      void TelephoneCallStatusChanged(TelephoneCallStatus status);
   }

   /// <summary>
   /// Values run from 0 to 7 in sequence, unlike the bit-flag CallState in the telephony code.
   /// </summary>
   public enum TelephoneCallStatus {
      Idle = 0,
      Dialtone = 1,
      Dialing = 2,
      Proceeding = 3,
      Ringback = 4,
      Busy = 5,
      Connected = 6,
      Disconnected = 7
   }
}
