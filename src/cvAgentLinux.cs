/*
 * Supplies the Linux side of the agent. It reads the driver state from /proc/modules, checks which
 * kernel driver holds each known GPU through /proc/bus/pci/devices, and fills system and OS
 * details from dmidecode and uname output. Shell commands all go through exec, which returns the
 * text "n/a" instead of throwing, so callers split or search whatever text comes back. Main tries
 * cvacsMain first, then picks a foreground console run, the UI or the service host.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Mono.Unix.Native;

namespace com.ixleria.allerel
{
    internal class cvAgentLinux : cvAgent
    {
        /// <summary>
        /// Adds ixleria/allerel/agent to the base config path, then config.xml. This runs once
        /// per type, before first use.
        /// </summary>
        static cvAgentLinux()
        {
            ConfigPathname = Path.Combine(ConfigPathname, "ixleria");
            ConfigPathname = Path.Combine(ConfigPathname, "allerel");
            ConfigPathname = Path.Combine(ConfigPathname, "agent");
            ConfigFilename = Path.Combine(ConfigPathname, "config.xml");
        }

        /// <summary>
        /// Reports Running while the first /proc/modules line that mentions PlxSvc shows Live,
        /// Loading or Unloading, setting driverStatus to 4, 2 or 3 for them.
        /// </summary>
        protected override ServiceControllerStatus setServiceStatus()
        {
            string[] modules;
            try { modules = File.ReadAllLines("/proc/modules"); }
            catch (Exception e)
            {
                // A failed read is logged as a warning, and driverStatus 8 keeps it apart from a
                // module that is simply absent.
                eventLog.WriteEntry(e.Message, System.Diagnostics.EventLogEntryType.Warning);
                driverStatus = 8;
                return ServiceControllerStatus.Stopped;
            }
            foreach (string line in modules)
            {
                if (line.Contains("PlxSvc"))
                {
                    if (line.Contains("Live"))
                    {
                        driverStatus = 4;
                        return ServiceControllerStatus.Running;
                    }
                    else if (line.Contains("Loading"))
                    {
                        driverStatus = 2;
                        return ServiceControllerStatus.Running;
                    }
                    else if (line.Contains("Unloading"))
                    {
                        driverStatus = 3;
                        return ServiceControllerStatus.Running;
                    }
                    driverStatus = 0;
                    break;
                }
            }
            // Reached both when no line names PlxSvc and when the first PlxSvc line shows none of
            // the three states, so either way driverStatus ends at 1.
            driverStatus = 1;
            return ServiceControllerStatus.Stopped;
        }

        /// <summary>
        /// A GPU with no matching line keeps the code it had, and so does every GPU when the list
        /// cannot be read.
        /// </summary>
        protected override void getConfigManagerCodes()
        {
            string[] pci;
            try
            {
                pci = File.ReadAllLines("/proc/bus/pci/devices");
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(e.Message, System.Diagnostics.EventLogEntryType.Warning);
                return;
            }
            foreach (pciDevice gpu in gpuDevices)
            {
                // The key is bus then slot, two lowercase hex digits each, so bus 0x0A slot 0
                // gives "0a00", which is matched against the start of each line.
                string device = gpu.bus.ToString("x2") + gpu.slot.ToString("x2");
                string match = null;
                foreach (string line in pci) {
                    if (line.StartsWith(device))
                    {
                        match = line;
                        break;
                    }
                }
                if(match != null) {
                    // Fields are tab separated. A line with fewer than 18 fields gets 28, an
                    // nvidia GPU whose field 17 names nvidia or an ati GPU whose field 17 names
                    // fglrx gets 0, and anything else gets 0xFF.
                    string[] input = match.Split('\t');
                    if (input.Length < 18)
                        gpu.configManagerCode = 28;
                    else if (gpu.vendorId == (ushort)plx.pciVendorID.nvidia && input[17].Contains("nvidia"))
                        gpu.configManagerCode = 0;
                    else if (gpu.vendorId == (ushort)plx.pciVendorID.ati && input[17].Contains("fglrx"))
                        gpu.configManagerCode = 0;
                    else
                        gpu.configManagerCode = 0xFF;
                }
            }
        }

        /// <summary>
        /// The nvml scan result is kept in nvmlStatus, but the method returns NOT_SUPPORTED every
        /// time.
        /// </summary>
        protected override NvStatus nvidiaScan()
        {
            nvmlStatus = nvml.scan();
            return NvStatus.NOT_SUPPORTED;
        }

        protected override void getSystemInfo()
        {
            systemInfo[(int)SYSTEM_INFO.BASEBOARD] = exec("dmidecode -s baseboard-manufacturer");
            systemInfo[(int)SYSTEM_INFO.PRODUCT] = exec("dmidecode -s baseboard-product-name");
            systemInfo[(int)SYSTEM_INFO.BIOS_VENDOR] = exec("dmidecode -s bios-vendor");
            systemInfo[(int)SYSTEM_INFO.BIOS_VERSION] = exec("dmidecode -s bios-version");
            systemInfo[(int)SYSTEM_INFO.BIOS_DATE] = exec("dmidecode -s bios-release-date");
            systemInfo[(int)SYSTEM_INFO.PROCESSOR_IDENTIFIER] = exec("dmidecode -s processor-version");
            // Each processor gives one newline-ended line, so "A\nB\n" splits into three parts and
            // sets processors to 2. A single line splits into two parts and leaves processors
            // unchanged, and only the first part is kept as the identifier.
            string[] temp = systemInfo[(int)SYSTEM_INFO.PROCESSOR_IDENTIFIER].Split('\n');
            if (temp.Length > 2)
            {
                processors = temp.Length -1;
            }
            systemInfo[(int)SYSTEM_INFO.PROCESSOR_IDENTIFIER] = temp[0];
            base.getSystemInfo();
        }

        protected override ushort[] getOSInfo()
        {
            // Only the architecture and product type entries are filled and the other four stay 0.
            // Any uname output without x86_64, including "n/a", gives 32.
            ushort[] temp = new ushort[6];
            string uname = exec("uname -m");
            temp[(int)OS_INFO.OSARCH] = ((uname.Contains("x86_64") ? (ushort)64 : (ushort)32));
            temp[(int)OS_INFO.PRODUCT_TYPE] = 0x007F;
            return temp;
        }

        internal static string exec(string command)
        {
            try
            {
                // Splitting on whitespace into at most two parts makes the first word the program
                // and leaves the rest, spaces included, as the argument string, with no shell
                // involved.
                string[] split = command.Split((char[])null, 2);
                System.Diagnostics.Process proc = new System.Diagnostics.Process();

                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;

                proc.StartInfo.FileName = split[0];
                if (split.Length > 1)
                {
                    proc.StartInfo.Arguments = split[1];
                }

                proc.Start();
                // Output is read to the end before waiting, so a child writing more than the pipe
                // holds cannot stall. The returned text keeps its trailing newline.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(STRESS_TEST_INTERVAL);
                proc.Close();
                return output;
            }
            catch (Exception) {
                return "n/a";
            }
        }

        static int Main(string[] args)
        {
            if (cvacsMain(args)) return (int)exitCode.good;
            // A terminal on standard input means an interactive start; otherwise the agent is
            // handed to ServiceBase.Run.
            if (Syscall.isatty(0))
            {
                // The console argument is matched without regard to case and runs the agent in the
                // foreground with DEBUG on until one read from standard input returns. Any other
                // interactive start opens the Linux UI.
                if (args.Length > 0 && args[0].ToLower() == "console")
                {
                    // Running as console app
                    cvAgentLinux agent = new cvAgentLinux();
                    agent.DEBUG = true;
                    agent.OnStart(args);
                    Console.WriteLine("Press any key to stop program");
                    Console.Read();
                    agent.OnStop();
                    return (int)exitCode.good;
                }
                else
                {
                    return (int)cvagentUILinux.Run();
                }
            }
            else { 	
                // Running as service 	
                ServiceBase.Run(new cvAgentLinux());
                return (int)exitCode.good;
            }
        }
    }
}
