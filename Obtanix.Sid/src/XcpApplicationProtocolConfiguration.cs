using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Obtanix.Sid
{
  /// <summary>
  /// Class used to parse SID files. Retained because of the prevalence of the XCP protocol in the software
  /// though this method has since been replaced in favor of the newer Servlink protocol, at least for our applications.
  /// </summary>
  public class XcpApplicationProtocolConfiguration
  {
    /// <summary>
    /// Field representing default response time
    /// </summary>
    internal static TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Field representing the default program start time
    /// </summary>
    internal static TimeSpan DefaultProgramStartTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Initializes a new instance of the <see cref="XcpApplicationProtocolConfiguration"/> class.
    /// </summary>
    public XcpApplicationProtocolConfiguration()
    {
      MaxResponseTime = DefaultTimeout;
      MaxBuildChecksumTime = DefaultTimeout;
      MaxProgramStartTime = DefaultProgramStartTimeout;
      MaxProgramClearTime = DefaultTimeout;
      MaxProgramTime = DefaultTimeout;
      MaxConnectTime = DefaultTimeout;
      MinBusyDelay = DefaultTimeout;
    }

    #region Max time elements

    /// <summary>
    /// Gets the maximum response time
    /// </summary>
    /// <remarks>Initialized by reading SID file via the ParseCommunicationProperties method</remarks>
    public TimeSpan MaxResponseTime { get; private set; }

    /// <summary>
    /// Gets the maximum time that the calculate checksum command should take
    /// </summary>
    /// <remarks>Initialized by reading SID file via the ParseCommunicationProperties method</remarks>
    public TimeSpan MaxBuildChecksumTime { get; private set; }

    /// <summary>
    /// Gets the maximum time that it should take to start the program
    /// </summary>
    /// <remarks>Initialized by reading SID file via the ParseCommunicationProperties method</remarks>
    public TimeSpan MaxProgramStartTime { get; private set; }

    /// <summary>
    /// Gets the maximum time that it should take to clear the program
    /// </summary>
    /// <remarks>Initialized by reading SID file via the ParseCommunicationProperties method</remarks>
    public TimeSpan MaxProgramClearTime { get; private set; }

    /// <summary>
    /// Gets the maximum time that it should take to program memory
    /// </summary>
    /// <remarks>Initialized by reading SID file via the ParseCommunicationProperties method</remarks>
    public TimeSpan MaxProgramTime { get; private set; }

    /// <summary>
    /// Gets the maximum time that it should take to connect to the device
    /// </summary>
    /// <remarks>Initialized by reading SID file via the ParseCommunicationProperties method</remarks>
    public TimeSpan MaxConnectTime { get; private set; }

    /// <summary>
    /// Gets the maximum time that it should take to connect to an inactive device
    /// </summary>
    /// <remarks>Initialized by reading SID file via the ParseCommunicationProperties method</remarks>
    public TimeSpan MinBusyDelay { get; private set; }

    #endregion

    /// <summary>
    /// Gets the security DLL name
    /// </summary>
    /// <remarks>Initialized by reading SID file via the ParseSeedKeyDll method</remarks>
    public string? SecurityDllName { get; private set; }

    /// <summary>
    /// Gets the directory that the SID files are located in.
    /// </summary>
    /// <remarks>Initialized by reading SID file via the ParseSeedKeyDll method</remarks>
    public string? SidFileDirectory { get; private set; }

    /// <summary>
    /// Gets/sets the path to the x86 Seed and Key function DLL
    /// </summary>
    public string? x86SeedAndKeyFunctionDllPath { get; set; }
    
    /// <summary>
    /// Gets/sets the path to the x64 Seed and Key function DLL
    /// </summary>
    public string? x64SeedAndKeyFunctionDllPath { get; set; }

    /// <summary>
    /// Gets both 32 and 64-bit seed and key function paths. 
    /// </summary>
    public List<string> SeedAndKeyFunctionDllPaths
    {
      get
      {
        List<string> seedAndKeyPaths = new List<string>();
        if (!String.IsNullOrEmpty(x86SeedAndKeyFunctionDllPath))
        {
          seedAndKeyPaths.Add(x86SeedAndKeyFunctionDllPath);
        }

        if (!string.IsNullOrEmpty(x64SeedAndKeyFunctionDllPath))
        {
          seedAndKeyPaths.Add(x64SeedAndKeyFunctionDllPath);
        }

        return seedAndKeyPaths;
      }
    }

    /// <summary>
    /// Retrieves the seed and key function dll path
    /// </summary>
    /// <remarks>Decides whether 32 or 64-bit based an the current process</remarks>
    public string? SeedAndKeyFunctionDllPath
    {
      get
      {
        return Environment.Is64BitProcess ? x64SeedAndKeyFunctionDllPath : x86SeedAndKeyFunctionDllPath;
      }
    }

    /// <summary>
    /// Gets a value indicating whether a security DLL is present
    /// </summary>
    public bool ContainsSecurityDllName
    {
      get { return !string.IsNullOrEmpty(SecurityDllName); }
    }

    /// <summary>
    /// Parses the communication properties
    /// </summary>
    /// <param name="xcpCommunicationPropertiesNode">Node containing communication properties</param>
    public void ParseCommunicationProperties(XmlNode xcpCommunicationPropertiesNode)
    {
      bool foundMaxResponseTime = false;
      bool foundMinBusyDelay = false;
      foreach (XmlNode attribute in xcpCommunicationPropertiesNode.Attributes)
      {
        if (attribute.Name.Equals("MaxResponseMilliSecT1"))
        {
          MaxResponseTime = TimeSpan.FromMilliseconds(XmlConvert.ToInt32(attribute.Value));
          foundMaxResponseTime = true;
        }
        else if (attribute.Name.Equals("MinBusyDelayMilliSecT7"))
        {
          MinBusyDelay = TimeSpan.FromMilliseconds(XmlConvert.ToUInt32(attribute.Value));
          foundMinBusyDelay = true;
        }
        else if (attribute.Name.Equals("MaxProgramStartMilliSecT3"))
        {
          MaxProgramStartTime = TimeSpan.FromMilliseconds(XmlConvert.ToInt32(attribute.Value));
        }
        else if (attribute.Name.Equals("MaxProgramClearMilliSecT4"))
        {
          MaxProgramClearTime = TimeSpan.FromMilliseconds(XmlConvert.ToInt32(attribute.Value));
        }
        else if (attribute.Name.Equals("MaxProgramMilliSecT5"))
        {
          MaxProgramTime = TimeSpan.FromMilliseconds(XmlConvert.ToInt32(attribute.Value));
        }
        else
        {
          Trace.WriteLine(string.Format("Unexpected attribute ({0}) in XCP CommunicationProperties in SID file.", attribute.Name), "SID Parser");
        }
      }

      if (!foundMaxResponseTime || !foundMinBusyDelay)
      {
        throw new FormatException("Missing required xcp communication properties");
      }   
    }

    /// <summary>
    /// Parses a given .dll file path from an XML node within a SID file
    /// </summary>
    /// <param name="xcpElementNode">XML Node that contains the security library name</param>
    /// <param name="fileDirectory">Directory containing that DLL</param>
    public void ParseSeedKeyDll(XmlNode xcpElementNode, string fileDirectory)
    {
      foreach (XmlNode attribute in xcpElementNode.Attributes)
      {
        if (attribute.Name.Equals("SecurityKeyLibrary") || attribute.Name.Equals("Name"))
        {
            SecurityDllName = attribute.Value;
            SidFileDirectory = fileDirectory;
            x64SeedAndKeyFunctionDllPath = Path.Combine(fileDirectory, "x64", attribute.Value);

          if (Directory.Exists(Path.Combine(fileDirectory, "x86")))
          {
            x86SeedAndKeyFunctionDllPath = Path.Combine(fileDirectory, "x86", attribute.Value);
            // We break here because we should have found our 32-bit SAK.
            break;
          }

          // A 64-bit process only needs the x64 path.
          if (Environment.Is64BitProcess)
          {
            break;
          }

          x86SeedAndKeyFunctionDllPath = Path.Combine(fileDirectory, attribute.Value);
          break;
        }
      }

      if (string.IsNullOrEmpty(SecurityDllName))
      {
        throw new FormatException("Missing required SecurityKeyLibrary attribute in XCP Security");
      }
    }
  }
}
