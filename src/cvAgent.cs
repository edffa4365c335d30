/*
 * Runs the agent as a ServiceBase service. It starts a second copy of this program as the child
 * cvacs and reaches that child's cvacs, Cuda, ATI, Nvidia and gemm objects through IPC remoting
 * proxies, with a scan cycle on a background thread. OnStart starts the child, opens the TCP
 * listener on the configured port and starts the cycle; OnStop undoes these in reverse. Each cycle
 * rebuilds the switch, Xpander and PCI device lists under cycleLock, and each client thread
 * answers one-byte commands under the same lock, so an answer never sees a half-finished scan.
 * Platform subclasses supply service status, configuration-manager codes, the NVAPI scan and OS
 * information.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace com.ixleria.allerel
{
    /// <summary>
    /// The agent service: everything shared by the Linux and Windows agents.
    /// </summary>
    internal abstract class cvAgent : ServiceBase
    {
        /// <summary>
        /// This also becomes ServiceName in the constructor.
        /// </summary>
        internal const string Name = "cvAgent";
        internal enum exitCode { good, uiFailed, uiFailedUnexpectedly };
        /// <summary>
        /// Its member count sizes systemInfo, and putStatus writes the strings in this order.
        /// </summary>
        internal enum SYSTEM_INFO { BASEBOARD, PRODUCT, BIOS_VENDOR, BIOS_VERSION, BIOS_DATE, PROCESSOR_IDENTIFIER };
        internal enum OS_INFO { OSARCH, PRODUCT_TYPE };

        // A stress test ends by itself after this many ms; also the longest wait for a helper program.
        internal static int STRESS_TEST_INTERVAL = 60000;
        // Pause between two scan cycles, in ms.
        internal static int CYCLE_INTERVAL = 5000;
        // Commands a client sends, one byte each; fanControl is followed by the Xpander index and the FanControl value.
        internal enum command : byte { status = 1, fanControl, bwtestStart, bwtestStop, stressTestStart, stressTestStop };
        /// <summary>
        /// This is the second byte of every framed answer; failed carries the exception message as
        /// the payload.
        /// </summary>
        internal enum answer : byte { ok, unknownCommand, badIndex, failed };
        internal static bool CVACS_DEBUG = false;
        /// <summary>
        /// One log is shared by the service and every client thread; its Source is set in the
        /// static constructor before any write.
        /// </summary>
        internal static agentEventLog eventLog = new agentEventLog();
        /// <summary>
        /// Only the latest message is remembered, so the sequence A, B, A writes three entries
        /// while A, A writes one.
        /// </summary>
        private static string lastLogEntry;

        // The platforms' static constructors append their folders and set ConfigFilename.
        internal static string ConfigPathname = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        internal static string ConfigFilename;

        /// <summary>
        /// putStatus sends this as a single byte.
        /// </summary>
        protected int driverStatus;
        protected List<pciDevice> gpuDevices = new List<pciDevice>();
        /// <summary>
        /// Each of these status fields starts at its "no result yet" value until the first cycle
        /// replaces it, and putStatus sends each as one byte.
        /// </summary>
        protected nvmlReturn_t nvmlStatus = nvmlReturn_t.NVML_ERROR_UNINITIALIZED;
        protected string[] systemInfo = new string[Enum.GetValues(typeof(SYSTEM_INFO)).Length];
        protected int processors = 1;
        /// <summary>
        /// This holds six zeros until run replaces it with getOSInfo's result; its length is sent
        /// before the values.
        /// </summary>
        protected ushort[] osInfo = new ushort[6];
        protected NvStatus nvidiaStatus = NvStatus.UNKNOWN;
        protected adlReturnCode adlStatus = adlReturnCode.ADL_UNKNOWN;

        // The child's objects, reached over IPC.
        protected cvacs cvacs;
        /// <summary>
        /// These are remoting proxies, so any call throws when the child is unreachable, which is
        /// why most uses sit in try blocks.
        /// </summary>
        protected Cuda Cuda;
        protected AtiAdapterScanner AtiAdapterScanner;
        protected Nvidia Nvidia;
        protected gemm gemm;
        /// <summary>
        /// This is null when the start failed or after stopChild; stopChild then does nothing.
        /// </summary>
        private Process child;

        // Guards what the cycle scans and the clients read.
        private readonly object cycleLock = new object();
        /// <summary>
        /// These are the previous cycle's switches, which sameSwitches compares against each fresh
        /// scan.
        /// </summary>
        private plxSwitch[] switches = new plxSwitch[0];
        private List<gpuXpander> xpanders = new List<gpuXpander>();
        private pciDevice[] notBehindXpander = new pciDevice[0];
        /// <summary>
        /// OnStop sets this event. WaitOne(0) only polls it, and WaitOne(CYCLE_INTERVAL) in run
        /// doubles as a sleep that ends early on stop.
        /// </summary>
        private ManualResetEvent stopping = new ManualResetEvent(false);
        private Thread cycleThread;
        private TcpListener listener;
        internal int listenerPort = 8080;
        /// <summary>
        /// A value of -1 means no port frame is open; otherwise it holds the digits received so
        /// far.
        /// </summary>
        private int portFrame = -1;
        private Timer stressTimer;

        static cvAgent()
        {
            eventLog.Source = "AlleRel Agent";
        }

        protected cvAgent()
        {
            ServiceName = Name;
        }

        /// <summary>
        /// Console mode: log entries are printed as well.
        /// </summary>
        internal bool DEBUG
        {
            get { return eventLog.debug; }
            set { eventLog.debug = value; }
        }

        /// <summary>
        /// This is called first in every cycle; its return value is not used here.
        /// </summary>
        protected abstract ServiceControllerStatus setServiceStatus();
        /// <summary>
        /// This runs after plx.gpuScan, so gpuDevices is already filled for the cycle.
        /// </summary>
        protected abstract void getConfigManagerCodes();
        /// <summary>
        /// Only an OK result lets the cycle take Nvidia.getGPUs.
        /// </summary>
        protected abstract NvStatus nvidiaScan();
        protected abstract ushort[] getOSInfo();

        /// <summary>
        /// The common part, after a platform has filled systemInfo and processors.
        /// </summary>
        protected virtual void getSystemInfo()
        {
            // Setting this remote property is the first call that can find the child unreachable.
            try
            {
                Cuda.Processors = processors;
            }
            catch (Exception e)
            {
                writeEventLogOnce("cvacs not reachable: " + e.Message, EventLogEntryType.Warning);
            }
        }

        protected override void OnStart(string[] args)
        {
            // Clearing the event lets a service restarted after OnStop run its cycle and listener
            // again.
            stopping.Reset();
            startChild();
            rereadConfig();
            cycleThread = new Thread(run);
            cycleThread.IsBackground = true;
            cycleThread.Start();
        }

        protected override void OnStop()
        {
            // Setting the event first makes the cycle loop, the child wait in run and
            // startListener all stop before anything is torn down.
            stopping.Set();
            lock (cycleLock)
            {
                // Stopping the listener makes AcceptTcpClient throw in listen, which ends that
                // accept thread.
                if (listener != null)
                    listener.Stop();
                listener = null;
            }
            // The join happens outside the lock because the cycle thread takes cycleLock for every
            // cycle, and holding the lock while joining would deadlock.
            if (cycleThread != null)
                cycleThread.Join();
            lock (cycleLock)
            {
                stopStressTest(null);
                foreach (gpuXpander xpander in xpanders)
                    foreach (plxSwitch Switch in xpander.Switches)
                        Switch.StopPerfStats();
                try
                {
                    nvml.shutdown();
                }
                catch (Exception) { }
                // The child is stopped last because stopStressTest above still calls it through
                // the Cuda proxy.
                stopChild();
            }
        }

        /// <summary>
        /// 128 opens a port frame, 130 + digit adds a digit, 129 moves the listener to the port;
        /// 140 re-reads config.xml.
        /// </summary>
        protected override void OnCustomCommand(int code)
        {
            // For example, to reach port 9000 the codes are 128, 139, 130, 130, 130, 129, and
            // portFrame goes 0, 9, 90, 900, 9000 before 129 starts the listener there. A digit
            // with no open frame falls to the else branch and only resets the frame.
            if (code == 128)
                portFrame = 0;
            else if (code >= 130 && code <= 139 && portFrame >= 0)
                portFrame = portFrame * 10 + code - 130;
            else
            {
                // A 129 with no digits (portFrame 0) or beyond 65535 is ignored; either way, the
                // frame closes below.
                if (code == 129 && portFrame > 0 && portFrame <= 65535)
                    startListener(portFrame);
                else if (code == 140)
                    rereadConfig();
                portFrame = -1;
            }
        }

        /// <summary>
        /// Listens on the port in config.xml; on the current one when it cannot be read.
        /// </summary>
        private void rereadConfig()
        {
            int port = listenerPort;
            try
            {
                // readConfig returns defaults when the file is missing, so a deleted config.xml
                // moves the listener back to port 8080.
                port = readConfig().listenerPort;
            }
            catch (Exception e)
            {
                writeEventLogOnce("Cannot read " + ConfigFilename + ": " + e.Message, EventLogEntryType.Warning);
            }
            // startListener does nothing when it is already listening on this port.
            startListener(port);
        }

        /// <summary>
        /// Starts this same program as `cvacs` and reaches its objects.
        /// </summary>
        private void startChild()
        {
            try
            {
                child = new Process();
                // The child is this same executable, and the "cvacs" argument routes it into
                // cvacsMain.
                child.StartInfo.FileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
                child.StartInfo.Arguments = "cvacs";
                child.StartInfo.UseShellExecute = false;
                child.StartInfo.RedirectStandardInput = true;
                child.Start();
            }
            catch (Exception e)
            {
                writeEventLogOnce("Cannot start cvacs: " + e.Message, EventLogEntryType.Warning);
                child = null;
            }
            // RegisterChannel throws when a channel of the same name already exists, so a second
            // OnStart in one process must not register again.
            if (!ChannelServices.RegisteredChannels.OfType<IpcClientChannel>().Any())
                ChannelServices.RegisterChannel(new IpcClientChannel(), false);
            // Activator.GetObject only builds a proxy without contacting the child, so a missing
            // child shows up later as exceptions on the first calls. The URIs must match the names
            // the child registers.
            cvacs = (cvacs)Activator.GetObject(typeof(cvacs), "ipc://cvacs/cvacsServer");
            Cuda = (Cuda)Activator.GetObject(typeof(Cuda), "ipc://cvacs/cudaServer");
            AtiAdapterScanner = (AtiAdapterScanner)Activator.GetObject(typeof(AtiAdapterScanner), "ipc://cvacs/adlServer");
            Nvidia = (Nvidia)Activator.GetObject(typeof(Nvidia), "ipc://cvacs/nvidiaServer");
            gemm = (gemm)Activator.GetObject(typeof(gemm), "ipc://cvacs/gemmServer");
        }

        private void stopChild()
        {
            if (child == null)
                return;
            try
            {
                // cleanup runs before Kill so the child can release its resources first; either
                // step may fail on a dead child, which is ignored.
                cvacs.cleanup();
            }
            catch (Exception) { }
            try
            {
                if (!child.HasExited)
                    child.Kill();
                // The wait is bounded so OnStop cannot hang on a child that will not exit.
                child.WaitForExit(5000);
            }
            catch (Exception) { }
            child = null;
        }

        private void startListener(int port)
        {
            lock (cycleLock)
            {
                // While stopping, no new listener opens; an unchanged port with a live listener
                // needs no restart.
                if (stopping.WaitOne(0) || (listener != null && port == listenerPort))
                    return;
                if (listener != null)
                    listener.Stop();
                // The port is recorded even if Start fails; listener is then null, so a later
                // request for the same port tries again.
                listenerPort = port;
                try
                {
                    listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                }
                catch (Exception e)
                {
                    writeEventLogOnce("Cannot listen on port " + port + ": " + e.Message, EventLogEntryType.Error);
                    listener = null;
                    return;
                }
                Thread accept = new Thread(listen);
                accept.IsBackground = true;
                // The thread receives this listener instance rather than reading the field, so an
                // old accept thread ends on its own listener's Stop even after the field has been
                // replaced.
                accept.Start(listener);
            }
        }

        private void listen(object tcpListener)
        {
            try
            {
                while (true)
                {
                    Thread client = new Thread(serve);
                    client.IsBackground = true;
                    // Each client gets its own background thread, which serve ends when the client
                    // closes.
                    client.Start(((TcpListener)tcpListener).AcceptTcpClient());
                }
            }
            catch (Exception) { } // stopped
        }

        /// <summary>
        /// Answers each command with one Packet until the client closes.
        /// </summary>
        private void serve(object tcpClient)
        {
            try
            {
                using (TcpClient client = (TcpClient)tcpClient)
                {
                    NetworkStream stream = client.GetStream();
                    int code;
                    // ReadByte returns -1 at end of stream, which ends the conversation.
                    while ((code = stream.ReadByte()) >= 0)
                    {
                        int index = 0, fanControl = 0;
                        // fanControl carries two more bytes, the Xpander index and the value. For
                        // example, bytes 2, 0, 1 give index 0 and fanControl 1. A client that
                        // closes before both arrive gets no answer.
                        if (code == (int)command.fanControl && ((index = stream.ReadByte()) < 0 || (fanControl = stream.ReadByte()) < 0))
                            return;
                        byte[] bytes = doCommand((byte)code, index, fanControl);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception e)
            {
                writeEventLogOnce("Client: " + e.Message, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// The whole command runs under cycleLock, so it never overlaps a scan. On an exception,
        /// any partial payload is replaced by the message alone.
        /// </summary>
        internal byte[] doCommand(byte code, int index, int fanControl)
        {
            Packet packet = new Packet();
            answer result = answer.ok;
            lock (cycleLock)
            {
                try
                {
                    switch ((command)code)
                    {
                        case command.status:
                            putStatus(packet);
                            break;
                        case command.fanControl:
                            // index comes from ReadByte, so serve only passes 0–255, and anything
                            // at or beyond the current Xpander count is badIndex.
                            if (index >= xpanders.Count)
                                result = answer.badIndex;
                            else
                                packet.put((byte)xpanders[index].updateFanControl((FanControl)fanControl));
                            break;
                        case command.bwtestStart:
                            Cuda.bwtestStart();
                            break;
                        case command.bwtestStop:
                            Cuda.bwtestStop();
                            break;
                        case command.stressTestStart:
                            Cuda.stressTestStart();
                            // A second start disposes the pending timer, so the
                            // STRESS_TEST_INTERVAL countdown starts over from this command.
                            if (stressTimer != null)
                                stressTimer.Dispose();
                            // Timeout.Infinite as the period makes the timer fire once.
                            stressTimer = new Timer(stopStressTest, null, STRESS_TEST_INTERVAL, Timeout.Infinite);
                            break;
                        case command.stressTestStop:
                            stopStressTest(null);
                            break;
                        default:
                            result = answer.unknownCommand;
                            break;
                    }
                }
                catch (Exception e)
                {
                    result = answer.failed;
                    packet = new Packet();
                    packet.putString(e.Message);
                }
            }
            // The frame is built after the lock is released; it echoes the command byte, even for
            // unknown codes.
            return packet.frame(code, result);
        }

        /// <summary>
        /// This method is reached three ways: from the timer with a null state, from the
        /// stressTestStop command, and from OnStop.
        /// </summary>
        private void stopStressTest(object state)
        {
            if (stressTimer != null)
                stressTimer.Dispose();
            stressTimer = null;
            try
            {
                // This call is made whether or not a test is running; a failure is logged, not
                // thrown.
                Cuda.stressTestStop();
            }
            catch (Exception e)
            {
                writeEventLogOnce("Cannot stop the stress test: " + e.Message, EventLogEntryType.Warning);
            }
        }

        private void run()
        {
            // The child needs a moment before its channel answers.
            for (int i = 0; i < 50 && !stopping.WaitOne(0); i++)
            {
                try
                {
                    // The loop makes up to 50 tries 100 ms apart, about 5 s. The first call that
                    // returns proves the channel answers; after the last try the code continues
                    // regardless.
                    Cuda.serialize();
                    break;
                }
                catch (Exception)
                {
                    Thread.Sleep(100);
                }
            }
            // System and OS information are gathered once per start, not once per cycle.
            getSystemInfo();
            osInfo = getOSInfo();
            // The first cycle runs at once; later ones follow CYCLE_INTERVAL ms apart, or the loop
            // ends as soon as stopping is set.
            do
            {
                try
                {
                    lock (cycleLock)
                        cycle();
                }
                catch (Exception e)
                {
                    // A failed cycle is logged and the loop keeps going.
                    writeEventLogOnce("Scan failed: " + e.Message, EventLogEntryType.Warning);
                }
            } while (!stopping.WaitOne(CYCLE_INTERVAL));
        }

        private void cycle()
        {
            setServiceStatus();
            // This refreshes plx.adapters, which sameSwitches then compares with the previous
            // list.
            plx.scanDevices();
            if (sameSwitches(switches, plx.adapters))
            {
                // The same switches are kept, so their ports keep their monitoring state.
                plx.adapters = switches;
                // Each port's device array is reset to MAX_DEVICES empty slots so no device from
                // the last cycle stays listed; putDevices skips null slots.
                foreach (plxSwitch Switch in switches)
                    foreach (plxSwitch.port port in Switch.ports)
                        port.pciDevices = new pciDevice[plxSwitch.MAX_DEVICES];
            }
            else
            {
                // The old switches' performance statistics stop before their objects are dropped.
                foreach (gpuXpander xpander in xpanders)
                    foreach (plxSwitch Switch in xpander.Switches)
                        Switch.StopPerfStats();
                switches = plx.adapters;
                xpanders = new List<gpuXpander>();
                foreach (plxSwitch Switch in plx.adapters)
                {
                    if (!gpuXpander.isXpander(Switch, true))
                        continue;
                    gpuXpander xpander = new gpuXpander(Switch);
                    xpander.downStreamSwitch = Switch.downstreamSwitch;
                    // A host switch is recorded only when the upstream switch passes isHIC.
                    if (Switch.upstreamSwitch != null && gpuXpander.isHIC(Switch.upstreamSwitch))
                        xpander.hostSwitch = Switch.upstreamSwitch;
                    xpanders.Add(xpander);
                }
                // The sorted order sets both the index that the fanControl command uses and the
                // order of Xpanders in the status record.
                xpanders.Sort();
            }

            gpuDevices = plx.gpuScan();
            getConfigManagerCodes();
            notBehindXpander = plx.scanBuses(gpuDevices);

            nvidiaStatus = nvidiaScan();
            List<GPU> gpus = new List<GPU>(nvml.getGPUs());
            try
            {
                // Each remote call here can throw; a failure skips the rest of the try block, so a
                // failed Nvidia call also skips the ATI scan for that cycle.
                if (nvidiaStatus == NvStatus.OK)
                    gpus.AddRange(Nvidia.getGPUs());
                adlStatus = AtiAdapterScanner.scan();
                gpus.AddRange(AtiAdapterScanner.getGPUs());
            }
            catch (Exception e)
            {
                writeEventLogOnce("GPU scan failed: " + e.Message, EventLogEntryType.Warning);
            }
            // Matching uses bus and slot. The ?? keeps a device's existing value of the other
            // vendor's field; for example, an nvidiaGPU at bus 3 slot 0 sets nvidiaGPU and leaves
            // atiGPU as it was. When several GPUs match, the last one wins.
            foreach (pciDevice device in gpuDevices)
                foreach (GPU gpu in gpus)
                    if (gpu.bus == device.bus && gpu.slot == device.slot)
                    {
                        device.nvidiaGPU = gpu as nvidiaGPU ?? device.nvidiaGPU;
                        device.atiGPU = gpu as atiGPU ?? device.atiGPU;
                    }
            try
            {
                Cuda.scan();
            }
            catch (Exception e)
            {
                writeEventLogOnce("CUDA scan failed: " + e.Message, EventLogEntryType.Warning);
            }

            // Status is updated before the statistics are read, for each Xpander in sorted order.
            foreach (gpuXpander xpander in xpanders)
            {
                xpander.updateStatus();
                foreach (plxSwitch Switch in xpander.Switches)
                    Switch.getPerfStats();
            }
        }

        /// <summary>
        /// Switches are compared position by position, so the same switches in a new order count as
        /// different. For example, one switch showing up on another bus forces the Xpander list to
        /// be rebuilt.
        /// </summary>
        private static bool sameSwitches(plxSwitch[] previous, plxSwitch[] now)
        {
            if (previous.Length != now.Length)
                return false;
            for (int i = 0; i < now.Length; i++)
                if (previous[i].adapterNumber != now[i].adapterNumber
                    || previous[i].deviceKey.bus != now[i].deviceKey.bus || previous[i].portCount != now[i].portCount)
                    return false;
            return true;
        }

        /// <summary>
        /// The status record; README.md gives its layout.
        /// </summary>
        private void putStatus(Packet packet)
        {
            // Every count in the record is a single byte, followed by that many entries.
            packet.put((byte)systemInfo.Length);
            foreach (string info in systemInfo)
                packet.putString(info);
            packet.put((byte)processors);
            packet.put((byte)osInfo.Length);
            foreach (ushort info in osInfo)
                packet.putUshort(info);
            packet.put((byte)driverStatus);
            byte[] version = null;
            try
            {
                // When the API version cannot be read, three zero bytes keep this field's width
                // fixed.
                version = plx.getApiVersion();
            }
            catch (Exception) { }
            packet.putBytes(version ?? new byte[3]);
            packet.put((byte)nvmlStatus);
            // A negative status is sent in two's complement; for example, NVIDIA_DEVICE_NOT_FOUND
            // (-6) becomes 250.
            packet.put((byte)nvidiaStatus);
            // These defaults go out when the child is unreachable: status UNKNOWN and an empty
            // CUDA record.
            Cuda.status cudaStatus = Cuda.status.UNKNOWN;
            byte[] cudaRecord = new byte[0];
            try
            {
                cudaStatus = Cuda.cudaStatus;
                cudaRecord = Cuda.serialize();
            }
            catch (Exception) { }
            packet.put((byte)cudaStatus);
            packet.put((byte)adlStatus);

            packet.put((byte)xpanders.Count);
            foreach (gpuXpander xpander in xpanders)
            {
                plxSwitch Switch = xpander.plxSwitch;
                packet.putString(xpander.ToString());
                packet.putUint(xpander.adapterNumber);
                packet.putUint(xpander.getBoard());
                packet.put(Switch.boardRevision);
                packet.put(Switch.eepromRevision);
                packet.putUint(Switch.serialNumber);
                packet.put(xpander.getFanStatus());
                packet.put(xpander.getPowerStatus());
                packet.put((byte)xpander.Switches.Length);
                // One temperature is sent per switch, matching the count byte before it.
                for (int i = 0; i < xpander.Switches.Length; i++)
                    packet.putUshort(xpander.getTemperature(i));
                packet.putUint(xpander.getSensors());
                packet.put((byte)Switch.getLinkWidth());
                packet.put((byte)xpander.getSlotCount());
                foreach (plxSwitch s in xpander.Switches)
                {
                    packet.put((byte)s.ports.Length);
                    foreach (plxSwitch.port port in s.ports)
                    {
                        packet.put(port.portProperties.PortNumber);
                        packet.put(port.portProperties.LinkWidth);
                        packet.put(port.portProperties.LinkSpeed);
                        packet.putUshort(port.ingressUse);
                        packet.putUshort(port.egressUse);
                        packet.putUint(port.correctableErrorCount);
                        packet.putUint(port.nonFatalErrorCount);
                        packet.putUint(port.fatalErrorCount);
                        putDevices(packet, port.pciDevices);
                    }
                }
            }
            // The devices outside any Xpander come after all Xpanders; the CUDA record closes the
            // status record.
            putDevices(packet, notBehindXpander);
            packet.putRecord(cudaRecord);
        }

        private static void putDevices(Packet packet, pciDevice[] devices)
        {
            // The count must precede the records, so null slots are counted in a first pass and
            // skipped in the second.
            int count = 0;
            foreach (pciDevice device in devices)
                if (device != null)
                    count++;
            packet.put((byte)count);
            foreach (pciDevice device in devices)
            {
                if (device == null)
                    continue;
                packet.put(device.bus);
                packet.put(device.slot);
                packet.put(device.function);
                packet.putUshort(device.vendorId);
                packet.putUshort(device.deviceId);
                packet.put(device.configManagerCode);
                // Each device carries one GPU record, the nvidiaGPU when both are set, or an empty
                // record with length 0.
                packet.putRecord(device.nvidiaGPU != null ? device.nvidiaGPU.serialize()
                    : device.atiGPU != null ? device.atiGPU.serialize() : new byte[0]);
            }
        }

        /// <summary>
        /// `cvAgent.exe cvacs [debug]` runs the child process; false for any other start.
        /// </summary>
        internal static bool cvacsMain(string[] args)
        {
            if (args.Length == 0 || args[0].ToLower() != "cvacs")
                return false;
            // The debug flag counts only as the second argument, compared without regard to case.
            CVACS_DEBUG = args.Length > 1 && args[1].ToLower() == "debug";
            cvacs.Initialize();
            return true;
        }

        /// <summary>
        /// Skips a message equal to the one before and never throws.
        /// </summary>
        internal static void writeEventLogOnce(string msg, EventLogEntryType type)
        {
            if (msg == lastLogEntry)
                return;
            lastLogEntry = msg;
            try
            {
                // Failures to write the log are swallowed so logging can never end a cycle or a
                // client thread.
                eventLog.WriteEntry(msg, type);
            }
            catch { }
        }

        internal static agentConfig readConfig()
        {
            // A missing file gives the defaults, listener port 8080. Malformed XML makes
            // XmlSerializer throw InvalidOperationException, which rereadConfig catches.
            if (!File.Exists(ConfigFilename))
                return new agentConfig();
            using (FileStream stream = File.OpenRead(ConfigFilename))
                return (agentConfig)new XmlSerializer(typeof(agentConfig)).Deserialize(stream);
        }

        internal static void writeConfig(agentConfig config)
        {
            // The folder is created first because File.Create fails when the directory does not
            // exist.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilename));
            using (FileStream stream = File.Create(ConfigFilename))
                new XmlSerializer(typeof(agentConfig)).Serialize(stream, config);
        }

        internal class agentEventLog : EventLog
        {
            internal bool debug;

            /// <summary>
            /// The new modifier hides the base method instead of overriding it, so only calls made
            /// through an agentEventLog reference echo to the console.
            /// </summary>
            internal new void WriteEntry(string message, EventLogEntryType type)
            {
                if (debug)
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + type + ": " + message);
                base.WriteEntry(message, type);
            }
        }

        /// <summary>
        /// One answer to a client; serializeString is the string encoding of every record.
        /// </summary>
        internal class Packet
        {
            private List<byte> bytes = new List<byte>();

            internal void put(byte value) { bytes.Add(value); }
            internal void putBytes(byte[] value) { bytes.AddRange(value); }
            /// <summary>
            /// BitConverter uses the machine's byte order, which is little-endian on x86 and x64.
            /// </summary>
            internal void putUshort(ushort value) { bytes.AddRange(BitConverter.GetBytes(value)); }
            internal void putUint(uint value) { bytes.AddRange(BitConverter.GetBytes(value)); }
            internal void putString(string value) { bytes.AddRange(serializeString(value)); }

            // A record of its own: a 16-bit byte count, then the bytes.
            internal void putRecord(byte[] value)
            {
                // Only the low 16 bits of the length are written.
                putUshort((ushort)value.Length);
                putBytes(value);
            }

            /// <summary>
            /// The answer: command byte, answer byte, 32-bit little-endian length, then the bytes.
            /// </summary>
            internal byte[] frame(byte code, answer result)
            {
                List<byte> framed = new List<byte>();
                framed.Add(code);
                framed.Add((byte)result);
                // For example, a 10-byte payload frames as the code, the result, 10 0 0 0, then
                // the 10 bytes, 16 bytes in all.
                framed.AddRange(BitConverter.GetBytes(bytes.Count));
                framed.AddRange(bytes);
                return framed.ToArray();
            }

            /// <summary>
            /// A 16-bit little-endian byte count, then the UTF-8 bytes; null is written as "".
            /// </summary>
            internal static byte[] serializeString(string s)
            {
                // For example, "abc" becomes 3, 0, then its three bytes. Text longer than 65535
                // bytes keeps only its first 65535 bytes.
                byte[] text = Encoding.UTF8.GetBytes(s ?? "");
                int length = Math.Min(text.Length, ushort.MaxValue);
                byte[] result = new byte[length + 2];
                // The low byte comes first, so the count is little-endian on every machine.
                result[0] = (byte)length;
                result[1] = (byte)(length >> 8);
                Array.Copy(text, 0, result, 2, length);
                return result;
            }
        }
    }

    /// <summary>
    /// config.xml: written by the panel, read by the agent.
    /// </summary>
    public class agentConfig
    {
        /// <summary>
        /// This matches the agent's built-in default, so a missing config.xml and a default one
        /// behave alike.
        /// </summary>
        public int listenerPort = 8080;
    }
}
