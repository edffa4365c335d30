using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace com.ixleria.allerel
{
    internal class cvAgentWindows : cvAgent
    {
        /// <summary>
        /// Adds Ixleria\AlleRel\Agent to the common application data folder, then config.xml.
        /// </summary>
        static cvAgentWindows()
        {
            ConfigPathname = Path.Combine(ConfigPathname, "Ixleria");
            ConfigPathname = Path.Combine(ConfigPathname, "AlleRel");
            ConfigPathname = Path.Combine(ConfigPathname, "Agent");
            ConfigFilename = Path.Combine(ConfigPathname, "config.xml");
        }

        /// <summary>
        /// The PLX driver service's state. driverStatus codes as on Linux: 8 unreadable, 4 running,
        /// 2 start pending, 3 stop pending, 1 stopped or not installed; ServiceControllerStatus has
        /// the same numbers (a driver is never paused).
        /// </summary>
        protected override ServiceControllerStatus setServiceStatus()
        {
            try
            {
                ServiceController sc = plx.getServiceController();
                ServiceControllerStatus status = sc == null ? ServiceControllerStatus.Stopped : sc.Status;
                driverStatus = (int)status;
                return status;
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(e.Message, EventLogEntryType.Warning);
                driverStatus = 8;
                return ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Win32_PnPEntity gives each PCI device's code, Win32_PnPSignedDriver its location
        /// "PCI bus B, device D, function F". GPUs not found keep their current code.
        /// </summary>
        protected override void getConfigManagerCodes()
        {
            try
            {
                Dictionary<string, byte> codes = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
                foreach (ManagementBaseObject entity in wmi("SELECT DeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE DeviceID LIKE 'PCI%'"))
                    if (entity["ConfigManagerErrorCode"] != null)
                        codes[(string)entity["DeviceID"]] = Convert.ToByte(entity["ConfigManagerErrorCode"]);
                foreach (ManagementBaseObject driver in wmi("SELECT DeviceID, Location FROM Win32_PnPSignedDriver WHERE Location LIKE 'PCI bus%'"))
                {
                    Match at = Regex.Match((string)driver["Location"], @"PCI bus (\d+), device (\d+), function (\d+)");
                    byte code;
                    if (!at.Success || driver["DeviceID"] == null || !codes.TryGetValue((string)driver["DeviceID"], out code))
                        continue;
                    foreach (pciDevice gpu in gpuDevices)
                        if (gpu.bus.ToString() == at.Groups[1].Value && gpu.slot.ToString() == at.Groups[2].Value
                            && gpu.function.ToString() == at.Groups[3].Value)
                            gpu.configManagerCode = code;
                }
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(e.Message, EventLogEntryType.Warning);
            }
        }

        private static ManagementObjectCollection wmi(string query)
        {
            return new ManagementObjectSearcher(query).Get();
        }

        /// <summary>
        /// NVML in this process, NVAPI in the cvacs child (it needs the user's session).
        /// </summary>
        protected override NvStatus nvidiaScan()
        {
            nvmlStatus = nvml.scan();
            try
            {
                return Nvidia.scan();
            }
            catch (Exception e)
            {
                // cvacs not reachable: the rest of the cycle goes on.
                writeEventLogOnce("NVAPI scan failed: " + e.Message, EventLogEntryType.Warning);
                return NvStatus.UNKNOWN;
            }
        }

        protected override void getSystemInfo()
        {
            const string bios = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
            systemInfo[(int)SYSTEM_INFO.BASEBOARD] = readRegistry(bios, "BaseBoardManufacturer");
            systemInfo[(int)SYSTEM_INFO.PRODUCT] = readRegistry(bios, "BaseBoardProduct");
            systemInfo[(int)SYSTEM_INFO.BIOS_VENDOR] = readRegistry(bios, "BIOSVendor");
            systemInfo[(int)SYSTEM_INFO.BIOS_VERSION] = readRegistry(bios, "BIOSVersion");
            systemInfo[(int)SYSTEM_INFO.BIOS_DATE] = readRegistry(bios, "BIOSReleaseDate");
            systemInfo[(int)SYSTEM_INFO.PROCESSOR_IDENTIFIER] = readRegistry(
                @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
            // Processors are sockets, as on Linux: one Win32_Processor each.
            try
            {
                processors = Math.Max(1, wmi("SELECT DeviceID FROM Win32_Processor").Count);
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(e.Message, EventLogEntryType.Warning);
            }
            base.getSystemInfo();
        }

        /// <summary>
        /// A string value, "n/a" when the key or value is missing.
        /// </summary>
        private static string readRegistry(string key, string name)
        {
            try
            {
                string value = Registry.GetValue(key, name, null) as string;
                return value == null ? "n/a" : value.Trim();
            }
            catch (Exception)
            {
                return "n/a";
            }
        }

        [DllImport("kernel32.dll")]
        private static extern bool GetProductInfo(int osMajor, int osMinor, int spMajor, int spMinor, out uint productType);

        /// <summary>
        /// PRODUCT_TYPE is GetProductInfo's PRODUCT_* number (0 when unknown).
        /// </summary>
        protected override ushort[] getOSInfo()
        {
            ushort[] temp = new ushort[6];
            temp[(int)OS_INFO.OSARCH] = Environment.Is64BitOperatingSystem ? (ushort)64 : (ushort)32;
            try
            {
                Version os = Environment.OSVersion.Version;
                uint type;
                if (GetProductInfo(os.Major, os.Minor, 0, 0, out type))
                    temp[(int)OS_INFO.PRODUCT_TYPE] = (ushort)type;
            }
            catch (Exception) { }
            return temp;
        }

        static int Main(string[] args)
        {
            if (cvacsMain(args)) return (int)exitCode.good;
            // Started by a user: "console" runs the agent in the foreground with debugging,
            // otherwise the panel opens. Started by the service manager: the service.
            if (Environment.UserInteractive)
            {
                if (args.Length > 0 && args[0].ToLower() == "console")
                {
                    cvAgentWindows agent = new cvAgentWindows();
                    agent.DEBUG = true;
                    agent.OnStart(args);
                    Console.WriteLine("Press any key to stop program");
                    Console.ReadKey(true);
                    agent.OnStop();
                    return (int)exitCode.good;
                }
                return (int)cvagentUIWindows.Run();
            }
            ServiceBase.Run(new cvAgentWindows());
            return (int)exitCode.good;
        }
    }
}
