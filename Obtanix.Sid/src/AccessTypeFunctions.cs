/*
 * Maps access-type text from SID XML, and legacy access enum values, onto AccessType plus a
 * separate hidden flag returned through an out parameter. Hidden spellings fold into their visible
 * counterparts with the flag set. Other text goes through Enum.Parse, and unparseable text is
 * traced and falls back to ReadOnly. GetAccessType uses an assembly name's version to choose which
 * of the two enum types applies.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml;


namespace Obtanix.Sid
{
    public static class AccessTypeFunctions
    {
        /// <summary>
        /// Sets accessHidden on every path, true only for HiddenWrite, HiddenRead and
        /// DeviceOnlyHiddenWrite; for example "HiddenRead" gives ReadOnly with true, while
        /// "ReadWrite" reaches Enum.Parse and gives ReadWrite with false.
        /// </summary>
        public static AccessType Parse(XmlNode accessAttribute, string context, out bool accessHidden)
        {
            try
            {
                switch (accessAttribute.Value)
                {
                    case "HiddenWrite":
                        accessHidden = true;
                        return AccessType.ReadWrite;
                    case "HiddenRead":
                        accessHidden = true;
                        return AccessType.ReadOnly;
                    case "DeviceOnlyHiddenWrite":
                        accessHidden = true;
                        return AccessType.DeviceOnlyWrite;
                    case "ProgramOnlyWrite":
                        accessHidden = false;
                        return AccessType.ProgramOnlyWrite;
                    default:
                        accessHidden = false;
                        // Names that are not AccessType members make Enum.Parse throw
                        // ArgumentException, which the catch below handles.
                        return (AccessType)Enum.Parse(typeof(AccessType), accessAttribute.Value);
                }
            }
            catch (ArgumentException)
            {
                // Bad text does not stop parsing: it is logged with the caller's context, and the
                // item becomes visible ReadOnly.
                Trace.WriteLine("Unsupported Access type (" + accessAttribute.Value + ") in " + context + " in SID file.", "SID Parser");
                accessHidden = false;
                return AccessType.ReadOnly;
            }
        }

        /// <summary>
        /// Legacy values carry hiddenness inside the access value; this splits it out, and any
        /// value outside the six cases throws FormatException.
        /// </summary>
        internal static AccessType FixLegacyAccessType(LegacyAccessType legacyAccess, out bool accessHidden)
        {
            switch (legacyAccess)
            {
                case LegacyAccessType.HiddenRead:
                    accessHidden = true;
                    return AccessType.ReadOnly;
                case LegacyAccessType.HiddenWrite:
                    accessHidden = true;
                    return AccessType.ReadWrite;
                case LegacyAccessType.DeviceOnlyHiddenWrite:
                    accessHidden = true;
                    return AccessType.DeviceOnlyWrite;
                case LegacyAccessType.ReadOnly:
                    accessHidden = false;
                    return AccessType.ReadOnly;
                case LegacyAccessType.ReadWrite:
                    accessHidden = false;
                    return AccessType.ReadWrite;
                case LegacyAccessType.DeviceOnlyWrite:
                    accessHidden = false;
                    return AccessType.DeviceOnlyWrite;
                default:
                    throw new FormatException(string.Format("Unexpected access type: {0}", legacyAccess));
            }
        }
        
        public static Type GetAccessType(string assemblyName)
        {
            Match match = Regex.Match(assemblyName, @"^Sid,\sVersion=\d+\.\d+\.(\d+)\.");
            if (match.Success && int.Parse(match.Groups[1].Value) <= 191)
            {
                return typeof(LegacyAccessType);
            }
            return typeof(AccessType);
        }
    }
}
