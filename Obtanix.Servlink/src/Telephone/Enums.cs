/*
 * Enumerations for the telephony layer: TAPI message kinds, TAPI version numbers, and bit-flag
 * sets for media, bearer mode, call state and change notifications. TapiVersion packs the major
 * version into the high 16 bits and the minor into the low bits, so V20 = 131072 = 2×65536 + 0 and
 * V31 = 196609 = 3×65536 + 1. TapiEvent gets its values from declaration order, while the other
 * enums give theirs explicitly. In the [Flags] enums most members are a single bit, so values are
 * combined with OR and tested with AND.
 */
namespace Obtanix.Servlink.Telephone {
   using System;

   /// <summary>
   /// No explicit values are given, so each member's number is its position: LINE_ADDRESSSTATE is
   /// 0, PHONE_STATE 18 and LINE_CREATE 19. LINEMESSAGE.dwMessageID is typed as this enum, so
   /// inserting or reordering members changes how incoming message numbers are read.
   /// </summary>
   enum TapiEvent {
      LINE_ADDRESSSTATE,
      LINE_CALLINFO,
      LINE_CALLSTATE,
      LINE_CLOSE,
      LINE_DEVSPECIFIC,
      LINE_DEVSPECIFICFEATURE,
      LINE_GATHERDIGITS,
      LINE_GENERATE,
      LINE_LINEDEVSTATE,
      LINE_MONITORDIGITS,
      LINE_MONITORMEDIA,
      LINE_MONITORTONE,
      LINE_REPLY,
      LINE_REQUEST,
      PHONE_BUTTON,
      PHONE_CLOSE,
      PHONE_DEVSPECIFIC,
      PHONE_REPLY,
      PHONE_STATE,

      /*
       * Inserted for future support of the Unicode version of
       * TAPI 2.1.  The interface will be supported for now
       * by using these new message IDs which should be same
       * as the TAPI 2.0 message IDs.
       */
      LINE_CREATE,
      /// <summary>
      /// PHONE_CREATE is 20. The values continue one per member, up to LINE_DEVSPECIFICEX at 34.
      /// </summary>
      PHONE_CREATE,
      LINE_AGENTSPECIFIC,
      LINE_AGENTSTATUS,
      LINE_APPNEWCALL,
      LINE_PROXYREQUEST,
      LINE_REMOVE,
      PHONE_REMOVE,

      /// <summary>
      /// LINE_AGENTSESSIONSTATUS takes 27, right after PHONE_REMOVE at 26.
      /// </summary>
      LINE_AGENTSESSIONSTATUS,
      LINE_QUEUESTATUS,
      LINE_AGENTSTATUSEX,
      LINE_GROUPSTATUS,
      LINE_PROXYSTATUS,
      LINE_APPNEWCALLHUB,
      LINE_CALLHUBCLOSE,
      LINE_DEVSPECIFICEX
   }

   /// <summary>TAPI versions supported by Windows</summary>
   public enum TapiVersion {
      /// <summary>TAPI 2.0 (Windows 9x, 2000)</summary>
      V20 = 131072,
      /// <summary>TAPI 2.1, ANSI (NT 4)</summary>
      V21 = 131073,
      /// <summary>TAPI 3.0 (Windows 2000)</summary>
      V30 = 196608,
      /// <summary>TAPI 3.1 (XP)</summary>
      V31 = 196609
   }

   /// <summary>
   /// Each mode is one bit from 2 (Unknown) to 32768 (Video).
   /// </summary>
   [Flags]
   public enum MediaModes {
      /// <summary>
      /// All is 65534 (0xFFFE), the OR of all fifteen mode bits, so it matches every mode but is
      /// not itself a single mode.
      /// </summary>
      All = 65534,
      ADSI = 8192,
      AutomatedVoice = 8,
      DataModem = 16,
      DigitalData = 256,
      Group3Fax = 32,
      Group4Fax = 128,
      InteractiveVoice = 4,
      Mixed = 4096,
      None = 0,
      TDD = 64,
      Teletex = 512,
      Telex = 2048,
      Unknown = 2,
      Video = 32768,
      Videotex = 1024,
      VoiceView = 16384,
   }

   /// <summary>Specifies the basic service the call may use.</summary>
   [Flags]
   public enum BearerModes {
      AlternateSpeechData = 16,
      Data = 8,
      MultiUse = 4,
      NonCallSignaling = 32,
      None = 0,
      Passthrough = 64,
      RestrictedData = 128,
      Speech = 2,
      Voice = 1
   }

   /// <summary>
   /// Each state is a distinct bit, so a mask such as Busy | Disconnected (64 | 16384 = 16448) can
   /// select several states at once.
   /// </summary>
   [Flags]
   public enum CallState {
      Accepted = 4,
      Busy = 64,
      Conferenced = 2048,
      Connected = 256,
      Dialing = 16,
      Dialtone = 8,
      Disconnected = 16384,
      Idle = 1,
      None = 0,
      Offering = 2,
      OnHold = 1024,
      OnHoldPendingConference = 4096,
      OnHoldPendingTransfer = 8192,
      Proceeding = 512,
      Ringback = 32,
      SpecialInfo = 128,
      Unknown = 32768
   }

   /// <summary>
   /// Bits span 1 to 2^30, so the highest member still fits in a signed 32-bit int. Unknown is 0
   /// and therefore never shows up in an AND test.
   /// </summary>
   [Flags]
   public enum CallInfoChangeTypes {
      AppSpecificData = 32,
      BearerMode = 4,
      CallData = 1073741824,
      CalledId = 65536,
      CallerId = 32768,
      CallOrigin = 256,
      CallReason = 512,
      CallTreatment = 268435456,
      ChargingInfo = 16777216,
      CompletionId = 1024,
      ConnectedId = 131072,
      DataRate = 8,
      DeviceSpecificData = 2,
      DialingParameters = 67108864,
      Display = 1048576,
      HighLevelCompatibilityInfo = 4194304,
      Id = 64,
      LowLevelCompatibilityInfo = 8388608,
      MediaMode = 16,
      MonitorModes = 134217728,
      NumberOfMonitors = 8192,
      Other = 1,
      OwnerDecrement = 4096,
      OwnerIncrement = 2048,
      QualityOfService = 536870912,
      RedirectingId = 524288,
      RedirectionId = 262144,
      RelatedId = 128,
      Terminal = 33554432,
      TrunkId = 16384,
      Unknown = 0,
      UserUserInfo = 2097152
   }

   /// <summary>
   /// Notification kinds for line-device changes. Most are single bits, and Unknown is 0.
   /// </summary>
   [Flags]
   public enum LineInfoChangeTypes {
      Battery = 32768,
      CallCompletionCanceled = 8388608,
      Capabilities = 1048576,
      Close = 1024,
      Configuration = 2097152,
      Connected = 4,
      DeviceSpecificData = 131072,
      Disconnected = 8,
      InService = 64,
      Lock = 524288,
      Maintenance = 256,
      MessageWaitingLamp = 48,
      NumberOfCallCompletions = 4096,
      NumberOfCalls = 2048,
      Open = 512,
      Other = 1,
      OutOfService = 128,
      ReinitRequired = 262144,
      Removed = 16777216,
      Ringing = 2,
      RoamingMode = 16384,
      SignalLevel = 65536,
      Terminals = 8192,
      Translate = 4194304,
      Unknown = 0
   }

   [Flags]
   public enum AddressInfoChangeTypes {
      Capabilities = 256,
      DeviceSpecificData = 2,
      ForwardingInformation = 64,
      /// <summary>
      /// InuseZero, InuseOne and InuseMany are separate bits (4, 8, 16), so each address-usage
      /// level can be tested on its own.
      /// </summary>
      InuseMany = 16,
      InuseOne = 8,
      InuseZero = 4,
      NumberOfCalls = 32,
      Other = 1,
      Terminals = 128,
      Unknown = 0
   }

   /// <summary>
   /// None is 0, so a bare None means no translation options are requested.
   /// </summary>
   [Flags]
   public enum TranslationOptions {
      CancelCallWaiting = 2,
      ForceLocalCall = 4,
      ForceLongDistanceCall = 8,
      None = 0
   }
}
