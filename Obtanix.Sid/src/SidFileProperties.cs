/*
 * Mutable bag of properties describing a SID file, filled through setters and read back unchanged,
 * except the security DLL path, which is only stored and exposed as its bare file name.
 */
using System.IO;

namespace Obtanix.Sid
{
  public class SidFileProperties
  {
    private ApplicationIdentifier _identifier;
    private string _specification;
    private string _description;
    private string _location;
    private string _fileName;
    private string _securityDllPath;

    public SidFileProperties()
    {}

    public ApplicationIdentifier Identifier
    {
      get { return _identifier; }
      set { _identifier = value; }
    }

    public string Specification
    {
      get { return _specification; }
      set { _specification = value; }
    }

    public string Description
    {
      get { return _description; }
      set { _description = value; }
    }

    public string Location
    {
      get { return _location; }
      set { _location = value; }
    }

    public string FileName
    {
      get { return _fileName; }
      set { _fileName = value; }
    }

    /// <summary>
    /// Write-only, so the full path is kept solely to derive SecurityDllName.
    /// </summary>
    public string SecurityDllPath { set { _securityDllPath = value; } }

    /// <summary>
    /// Path.GetFileName drops the directory part, so "lib/x86/sec.dll" yields "sec.dll". An unset
    /// path yields null.
    /// </summary>
    public string SecurityDllName { get { return Path.GetFileName(_securityDllPath); } }
  }
}
