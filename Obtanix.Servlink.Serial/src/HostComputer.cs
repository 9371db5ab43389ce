/*
 * Reads host hardware details through WMI for telemetry. Each public getter queries one WMI class,
 * returns text and swallows WMI errors, so a failed query yields an empty string.
 * GetUniqueHardwareIDString builds a device fingerprint. It takes the objects associated with a
 * logical disk and prefers a serial from their PNP device ID. Otherwise it joins that ID with
 * BIOS, processor and baseboard identifiers, falls back to the machine name, and reduces the
 * result to a short hex string derived from SHA-256.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Obtanix.Servlink.Serial
{
    public static class HostComputer
    {
 
        #region Private Constants

        /// <summary>
        /// Win32_DesktopMonitor: Manages the capabilities and management of the video monitor or display device
        /// </summary>
        private const string Cls_Win32_DesktopMonitor = "Win32_DesktopMonitor";

        /// <summary>
        /// Win32_DisplayConfiguration: Describes the configuration of a video controller
        /// </summary>
        private const string Cls_Win32_DisplayConfiguration = "Win32_DisplayConfiguration";

        /// <summary>
        /// Win32_ComputerSystem: Represents a computer system running Windows
        /// </summary>
        private const string Cls_Win32_ComputerSystem = "Win32_ComputerSystem";

        /// <summary>
        /// Win32_Processor: Represents a device that can interpret a sequence of instructions on a CIM compliant computer.
        /// </summary>
        private const string Cls_Win32_Processor = "Win32_Processor";

        /// <summary>
        /// Win32_BIOS: Represents the attributes of the computer system's basic input/output services (BIOS) that are installed on a computer.
        /// </summary>
        private const string Cls_Win32_BIOS = "Win32_BIOS";

        /// <summary>
        /// Win32_BaseBoard: Represents a baseboard (also known as a motherboard or system board).
        /// </summary>
        private const string Cls_Win32_BaseBoard = "Win32_BaseBoard";

        #endregion

        #region Host Computer Analysis Methods

        /// <summary>
        /// Retrieves the screen resolution as an value pair. The width is the first element.
        /// </summary>
        public static string GetScreenResolution()
        {
            // Each monitor instance overwrites the stored values only with non-null ones, so the
            // last monitor that reports a dimension wins; with no instances or a WMI error the
            // result is " x " with both sides empty.
            string screenHeight = string.Empty;
            string screenWidth = string.Empty;
            try
            {
                ManagementClass win32 = new ManagementClass(Cls_Win32_DesktopMonitor);
                foreach (ManagementObject mgtObj in win32.GetInstances())
                {
                    object valueHeight = mgtObj["ScreenHeight"];
                    if (valueHeight != null)
                    {
                        screenHeight = valueHeight.ToString();
                    }
                    object valueWidth = mgtObj["ScreenWidth"];
                    if (valueWidth != null)
                    {
                        screenWidth = valueWidth.ToString();
                    }
                    mgtObj.Dispose();
                }
            }
            catch
            {
            }
            return screenWidth + " x " + screenHeight;
        }

        /// <summary>
        /// Gets the LogPixels value
        /// </summary>
        public static string GetDPI()
        {
            try
            {
                ManagementClass win32 = new ManagementClass(Cls_Win32_DisplayConfiguration);
                // Returns the first non-null LogPixels value; an instance whose value is null is
                // skipped and the next one is tried.
                foreach (ManagementObject mgtObj in win32.GetInstances())
                {
                    object value = mgtObj["LogPixels"];
                    mgtObj.Dispose();
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the OEM name.
        /// </summary>
        public static string GetOemName()
        {
            // Like GetDeviceModel, returns the first non-null property found on
            // Win32_ComputerSystem, or an empty string when there is none or an error occurs.
            try
            {

                ManagementClass win32 = new ManagementClass(Cls_Win32_ComputerSystem);
                foreach (ManagementObject mgtObj in win32.GetInstances())
                {
                    object value = mgtObj["Manufacturer"];
                    mgtObj.Dispose();
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the device model
        /// </summary>
        public static string GetDeviceModel()
        {
            try
            {

                ManagementClass win32 = new ManagementClass(Cls_Win32_ComputerSystem);
                foreach (ManagementObject mgtObj in win32.GetInstances())
                {
                    object value = mgtObj["Model"];
                    mgtObj.Dispose();
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
            }
            catch
            {
            }
            return string.Empty;

        }

        /// <summary>
        /// driveLetter must not be null. Unlike the public getters above, this method does not
        /// catch WMI errors, so they reach the caller.
        /// </summary>
        public static string GetUniqueHardwareIDString(string driveLetter)
        {
            // A path root such as "C:\" becomes "C:", which is the form a Win32_LogicalDisk
            // DeviceID takes.
            driveLetter = driveLetter.TrimEnd('\\');
            ManagementScope scope = new ManagementScope(@"\root\cimv2");
            scope.Options.Impersonation = ImpersonationLevel.Impersonate;
            // Backslashes and double quotes are escaped because the value is embedded in a
            // double-quoted WQL object path.
            string escapedDriveLetter = driveLetter.Replace("\\", "\\\\").Replace("\"", "\\\"");
            ObjectQuery query = new ObjectQuery("ASSOCIATORS OF {win32_logicaldisk.DeviceID=\"" + escapedDriveLetter + "\"} where assocclass=Win32_LogicalDiskToPartition");

            ManagementObjectSearcher diskSearcher = new ManagementObjectSearcher(scope, query);
            string aggregateSerialNumber = null;
            // Only the first associated object is used, because both paths in the loop end with
            // break.
            foreach (ManagementObject diskDrive in diskSearcher.Get())
            {
                // A PNP-derived serial without '&' is tried first; when one is found, it alone is
                // hashed.
                aggregateSerialNumber = ExtractSerialNumber(diskDrive, false);

                if (!string.IsNullOrEmpty(aggregateSerialNumber))
                {
                    break;
                }

                // Otherwise the PNP segment is accepted even with '&', and the BIOS serial,
                // processor and baseboard identifiers are appended, so the fingerprint changes if
                // any of those parts change.
                aggregateSerialNumber = ExtractSerialNumber(diskDrive, true)
                    + GetBiosSerialNumber()
                    + GetCpuIdentifiers()
                    + GetBaseBoardIdentifiers()
                    ;

                break;

            }

            // The value is empty here when the query returns no objects or every part gathered
            // above is empty.
            if (string.IsNullOrEmpty(aggregateSerialNumber))
            {
                aggregateSerialNumber = Environment.MachineName;
            }
            // Reduced the same way as the telemetry user ID: the first four hash bytes become an
            // Int32 written as hex without leading zeros, so the result is at most eight
            // characters.
            return BitConverter.ToInt32(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(aggregateSerialNumber)), 0).ToString("x");
        }

        private static String ExtractSerialNumber(ManagementObject win32_diskDrive, bool allowPnpID)
        {
            // Takes the third backslash-separated segment of PNPDeviceID, so "A\B\C" gives "C".
            // When allowPnpID is false, a segment containing '&' is rejected and the method
            // returns an empty string.
            if (win32_diskDrive["PNPDeviceID"] != null)
            {
                String serial = win32_diskDrive["PNPDeviceID"].ToString().Split('\\')[2];
                if (allowPnpID || !serial.Contains("&"))
                {
                    return serial;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Appends a string property when it is present. A missing property or a non-string value
        /// throws inside the try and is ignored, which leaves the aggregate unchanged.
        /// </summary>
        private static void AddStringId(ManagementObject mo, String idName,
            ref String aggregateString)
        {
            try
            {
                string identifier = (string)mo[idName];
                if (identifier != null)
                {
                    aggregateString += identifier;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Gets Unique identifiers for the processor.
        /// </summary>
        private static string GetCpuIdentifiers()
        {
            var result = string.Empty;
            try
            {
                ManagementClass win32 = new ManagementClass(Cls_Win32_Processor);
                foreach (ManagementObject mgtObj in win32.GetInstances())
                {
                    // Only processors whose ProcessorType equals 3 add identifiers. The unboxing
                    // cast requires the value to be a ushort; any other type throws into the outer
                    // catch, which returns whatever was gathered so far.
                    object value = mgtObj["ProcessorType"];
                    if (value != null)
                    {
                        ushort processorType = (ushort)value;

                        if (processorType == 3)
                        {
                            AddStringId(mgtObj, "UniqueId", ref result);
                            AddStringId(mgtObj, "ProcessorId", ref result);
                            AddStringId(mgtObj, "Name", ref result);
                            AddStringId(mgtObj, "Manufacturer", ref result);
                        }
                    }
                    mgtObj.Dispose();
                    // The loop stops at the first processor that contributed anything, so on
                    // systems with several processors only one is fingerprinted.
                    if (result.Length > 0)
                    {
                        break;
                    }
                }
            }
            catch
            {

            }
            return result;
        }

        private static string GetBaseBoardIdentifiers()
        {
            var result = string.Empty;
            try
            {
                ManagementClass win32 = new ManagementClass(Cls_Win32_BaseBoard);
                // Unlike the processor lookup, identifiers from every baseboard instance are
                // concatenated in order.
                foreach (ManagementObject mgtObj in win32.GetInstances())
                {
                    AddStringId(mgtObj, "Model", ref result);
                    AddStringId(mgtObj, "Manufacturer", ref result);
                    AddStringId(mgtObj, "Name", ref result);
                    AddStringId(mgtObj, "SerialNumber", ref result);

                    mgtObj.Dispose();
                }
            }
            catch
            {

            }
            return result;
        }

        /// <summary>
        /// Gets the serial number of the BIOS.
        /// </summary>
        private static string GetBiosSerialNumber()
        {
            string serial = string.Empty;
            try
            {
                var win32 = new ManagementClass(Cls_Win32_BIOS);
                foreach (ManagementObject mgtObj in win32.GetInstances())
                {
                    // Only one serial is kept. A null from the first instance makes this
                    // comparison fail for all later instances, while an empty string lets the next
                    // instance be tried.
                    if (serial == string.Empty)
                    {
                        serial = (string)mgtObj["SerialNumber"];
                    }
                    mgtObj.Dispose();
                }
            }
            catch
            {
            }
            // Turns a null SerialNumber into an empty string, so the caller always receives a
            // non-null result.
            serial = serial ?? string.Empty;
            return serial;
        }


        #endregion
    }
}
