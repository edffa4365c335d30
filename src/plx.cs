/*
 * Enumerates PCI devices through the native PlxApi library to find switches with the plx vendor
 * ID, their ports and the GPUs behind them, and installs and controls the kernel driver service
 * that library needs. scanDevices fills the shared adapters array and links cascaded switches.
 * gpuScan and scanBuses then place GPUs on those switches' downstream ports, reading the same
 * array. getDevices walks bus trees recursively through the static devices buffer and deviceIndex
 * counter, which its caller must reset before each walk. Main ties these together as a console
 * tool: it installs or uninstalls by argument, or else makes sure the service exists, prints the
 * API version, scans and reports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Management;


namespace com.ixleria.allerel
{
    /// <summary>
    /// All members are static, so adapters, devices, deviceIndex and lastLogEntry are shared
    /// process-wide, and two scans running at the same time would share them.
    /// </summary>
    public sealed class plx
    {
        // Contains fields used by plx driver installation.
        internal static string ServiceName = "PlxSvc";
        private static string DisplayName = "PLX Service Driver";
        /// <summary>
        /// Default driver image path, built from ServiceName; installService replaces it when given
        /// a directory, e.g. path dir gives dir\PlxSvc.sys.
        /// </summary>
        private static string PathName = @"System32\Drivers\" + ServiceName + ".sys";
        /// <summary>
        /// ServiceType, ErrorControl and StartMode are passed straight to CreateService; under the
        /// Win32 service constants 1 is a kernel driver, 0 ignores load errors and 2 starts
        /// automatically at boot.
        /// </summary>
        private static byte ServiceType = 1;
        private static byte ErrorControl = 0;
        private static uint StartMode = 2;
        private static bool DesktopInteract = false;
        /// <summary>
        /// installService passes literal nulls for the start name, password, load order group and
        /// dependencies rather than reading these fields.
        /// </summary>
        private static string StartName = null;
        private static string StartPassword = null;
        private static string LoadOrderGroup = null;
        private static string LoadOrderGroupDependencies = null;
        private static string ServiceDependencies = null;
        /// <summary>
        /// Snapshot of the service settings taken at type initialisation; later assignments, such
        /// as installService's change of PathName, do not alter the array's elements.
        /// </summary>
        private static object[] service = { ServiceName, DisplayName, PathName,
        ServiceType, ErrorControl, StartMode, DesktopInteract, StartName, StartPassword,
        LoadOrderGroup, LoadOrderGroupDependencies, ServiceDependencies };

        static readonly IntPtr INVALID_HANDLE_VALUE = (IntPtr)(-1);
        /// <summary>
        /// Detected switches; scanDevices replaces it with a fresh array of MAX_SWITCHES slots and
        /// trims it to the number kept, and emulate appends to it.
        /// </summary>
        public static plxSwitch[] adapters = new plxSwitch[MAX_SWITCHES];

        internal static EventLog eventLog = new EventLog();

        static plx()
        {
            // Every entry written through eventLog uses this source; setting it in the static
            // constructor puts it in place before any member can write.
            eventLog.Source = "AlleRel Agent";
        }


        /*****************************************************************************
        *
        * plx.plxStatus enum
        *
        *****************************************************************************/
        public enum plxStatus
        {
            /// <summary>
            /// These two values sit below plxStatusStart, apart from the Api codes.
            /// </summary>
            InvalidPortNumber = 0x00,
            InvalidEepromRevision = 0x01,

            /// <summary>
            /// ApiSuccess is 512 (plxStatusStart) and each following member counts up by one, so
            /// ApiFailed is 513 and ApiNullParam 514; the numbering has to line up with the status
            /// codes the native calls return.
            /// </summary>
            ApiSuccess = plxStatusStart,
            ApiFailed,
            ApiNullParam,
            ApiUnsupportedFunction,
            ApiNoActiveDriver,
            ApiConfigAccessFailed,
            ApiInvalidDeviceInfo,
            ApiInvalidDriverVersion,
            ApiInvalidOffset,
            ApiInvalidData,
            ApiInvalidSize,
            ApiInvalidAddress,
            ApiInvalidAccessType,
            ApiInvalidIndex,
            ApiInvalidPowerState,
            ApiInvalidIopSpace,
            ApiInvalidHandle,
            ApiInvalidPciSpace,
            ApiInvalidBusIndex,
            ApiInsufficientResources,
            ApiWaitTimeout,
            ApiWaitCanceled,
            ApiDmaChannelUnavailable,
            ApiDmaChannelInvalid,
            ApiDmaDone,
            ApiDmaPaused,
            ApiDmaInProgress,
            ApiDmaCommandInvalid,
            ApiDmaInvalidChannelPriority,
            ApiDmaSglPagesGetError,
            ApiDmaSglPagesLockError,
            ApiMuFifoEmpty,
            ApiMuFifoFull,
            ApiPowerDown,
            ApiHSNotSupported,
            ApiVPDNotSupported,
            ApiDeviceInUse,
            ApiPending,
            ApiObjectNotFound,
            ApiLastError,
        }

        /*****************************************************************************
        *
        * plx.plxStatus exitCode enum
        *
        *****************************************************************************/
        public enum exitCode
        {
            /// <summary>
            /// good is 0 and the rest follow as 1 to 5, so Main's cast of installService's result
            /// gives exit code 0 on success.
            /// </summary>
            good,
            installFailed,
            unInstallFailed,
            serviceUnavailable,
            unexpectedException,
            serviceExists
        };


        /*****************************************************************************
        *
        * plx.PLX_DEVICE_KEY struct
        *
        *****************************************************************************/
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        unsafe internal struct deviceKey
        {
            /// <summary>
            /// Sequential layout with 4-byte packing so the struct marshals byte for byte into the
            /// native key; field order and sizes must not change. Search code fills most fields
            /// with all-ones to leave them unqualified, and a successful find writes the match back
            /// into them.
            /// </summary>
            internal UInt32 IsValidTag;
            internal byte domain;
            internal byte bus;
            internal byte slot;
            internal byte function;
            internal UInt16 VendorId;
            internal UInt16 DeviceId;
            internal UInt16 SubVendorId;
            internal UInt16 SubDeviceId;
            internal byte Revision;
            internal UInt16 PlxChip;
            internal byte PlxRevision;
            internal byte PlxFamily;
            internal byte ApiIndex;
            internal byte DeviceNumber;
            internal byte ApiMode;
            internal byte PlxPort;
            internal byte NTPortType;
            internal byte NTPortNum;
            internal byte DeviceMode;
            /// <summary>
            /// A fixed buffer is why the struct is declared unsafe.
            /// </summary>
            internal fixed UInt32 ApiInternal[2];

            public override string ToString()
            {
                // X4 pads each ID to four hex digits, e.g. a DeviceId of 0x1F prints as 001F; bus
                // and slot print in decimal.
                return "VendorId=" +  VendorId.ToString("X4") + " DeviceId=" + DeviceId.ToString("X4")
                                 + " bus=" + bus + " slot=" + slot;
            }
        }

        /*****************************************************************************
        *
        * plx.PLX_PHYSICAL_MEM struct
        *
        *****************************************************************************/
        internal struct plxPhysicalMem
        {
            internal UInt64 UserAddr;
            internal UInt64 PhysicalAddr;
            internal UInt64 CpuPhysical;
            internal UInt32 Size;
        }


        /*****************************************************************************
        *
        * plx.deviceObject struct
        *
        *****************************************************************************/
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        unsafe internal struct deviceObject
        {
            /// <summary>
            /// Filled by PlxPci_DeviceOpen and passed by ref to the fast register reads, the port
            /// query and the close; like deviceKey, its layout, fixed buffers included, has to
            /// match the native object.
            /// </summary>
            internal UInt32 IsValidTag;
            internal deviceKey Key;
            internal IntPtr hDevice;
            internal fixed byte PciBar[192];
            internal fixed UInt64 PciBarVa[6];
            internal fixed byte BarMapRef[6];
            internal plxPhysicalMem CommonBuffer;
            internal fixed UInt32 Reserved[8];
        }

        /// <summary>
        /// plxPortEndpoint and plxPortNonTrans share the value 0, so a zeroed portProp compares
        /// equal to both; 0xff is the preset scanDevices uses before querying a port.
        /// </summary>
        internal enum portType : byte
        {
            plxPortUnknown = 0xff,
            plxPortEndpoint = 0x0,
            plxPortLegacyEndpoint = 0x1,

            plxPortNonTrans = 0x0,
            plxPortRootPort = 0x4,
            plxPortUpstream = 0x5,
            plxPortDownstream = 0x6,
            plxPortPCIEtoPCIBridge = 0x7,
            plxPortPCItoPCIEBridge = 0x8,
            plxPortRootEndpoint = 0x9,
            plxPortRootEventColl = 0xa
        }

        //  This structure is used to obtain information about current virtual port properties.  For Non-Transparent Bridge types, most information
        // is for internal use only.
        internal struct portProp
        {
            internal portType PortType;
            internal byte PortNumber;
            internal byte LinkWidth;
            internal byte MaxLinkWidth;
            internal byte LinkSpeed;
            internal byte MaxLinkSpeed;
            internal UInt16 MaxReadReqSize;
            internal UInt16 MaxPayloadSize;
            /// <summary>
            /// A bool field marshals by default as a 4-byte Win32 BOOL, which the native structure
            /// has to match.
            /// </summary>
            internal bool bNonPcieDevice;
        }

        /// <summary>
        /// Standard PCI config offsets: the dword at 0x08 holds revision, programming interface,
        /// subclass and class code (class in the top byte), 0x0C holds the header type in its third
        /// byte, and 0x18 holds primary, secondary and subordinate bus numbers in its low three
        /// bytes on bridges.
        /// </summary>
        private enum configHeader : ushort
        {
            headerType = 0x0c,
            classCode = 0x08,
            busNumber = 0x18
        }


        /*****************************************************************************
        *
        * plx.bridge struct
        *
        *****************************************************************************/
        private struct bridge
        {
            // Device information
            internal UInt16 vendorID;
            internal UInt16 deviceID;

            // Address information
            internal byte primaryBus;
            /// <summary>
            /// Filled from the bus-number register: primary from bits 0-7, secondary from 8-15,
            /// subordinate from 16-23.
            /// </summary>
            internal byte secondaryBus;
            internal byte subordinateBus;
            internal byte slot;
            internal byte function;

            public override string ToString()
            {
                return "VendorId=" + vendorID.ToString("X4") + " DeviceId=" + deviceID.ToString("X4")
                                  + " primaryBus=" + primaryBus + " slot=" + slot + " function=" + function
                                  + " secondaryBus=" + secondaryBus + " subordinateBus=" + subordinateBus;
            }
        }

        /// <summary>
        /// Every PlxApi import uses the cdecl convention; declaring a different convention would
        /// unbalance the stack on return.
        /// </summary>
        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern plxStatus PlxPci_ApiVersion(out byte versionMajor, out byte versionMinor, out byte versionRevision);

        /// <summary>
        /// Finds the deviceNumber-th device (counting from 0) that matches the key fields not left
        /// at all-ones and writes its details into key, so callers reset the key before each call.
        /// </summary>
        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern plxStatus PlxPci_DeviceFind(ref deviceKey key, UInt16 deviceNumber);

        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern plxStatus PlxPci_DeviceOpen(ref deviceKey key, out deviceObject device);

        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern plxStatus PlxPci_DeviceClose(ref deviceObject device);

        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern plxStatus PlxPci_ChipTypeGet(ref deviceObject device, out UInt16 chipType, out byte revision);

        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern plxStatus PlxPci_GetPortProperties(ref deviceObject device, out portProp port);

        /// <summary>
        /// Reads a config dword from a device already opened with PlxPci_DeviceOpen; the plain read
        /// below addresses a device by bus, slot and function without opening it.
        /// </summary>
        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 PlxPci_PciRegisterReadFast(ref deviceObject device, UInt16 offset, out plxStatus status);

        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 PlxPci_PciRegisterRead(byte bus, byte slot, byte function, UInt16 offset, out plxStatus status);








        /// <summary>
        /// A null machine name and database name address the local computer's active service
        /// database.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)]
        private static extern IntPtr OpenSCManager(
          string machineName, string databaseName, uint dwDesiredAccess);

        [DllImport("advapi32", SetLastError = true)]
        private static extern IntPtr CreateService(
          IntPtr hSCManager,
          string serviceName,
          string displayName,
          uint dwDesiredAccess,
          uint serviceType,
          uint startType,
          uint errorControl,
          string lpBinaryPathName,
          string lpLoadOrderGroup,
          string lpdwTagId,
          string lpDependencies,
          string lpServiceStartName,
          string lpPassword);

        /// <summary>
        /// Imported without SetLastError, so calling it does not replace the error CreateService
        /// recorded for Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32")]
        private static extern bool CloseServiceHandle(IntPtr handle);

        private enum errorCode
        {
            ERROR_SERVICE_EXISTS = 0x431
        }

        private enum pciDeviceID : ushort
        {
            /// <summary>
            /// DeviceId of the host interface that scanDevices looks up together with the ti vendor
            /// ID.
            /// </summary>
            xio2000 = 0x00008231

        }

        internal enum pciVendorID : ushort
        {
            plx = 0x000010b5,
            ti = 0x0000104c,
            nvidia = 0x10de,
            ati = 0x00001002
        }

        /// <summary>
        /// Caps both the switch array and the per-port device buffer that scanBuses hands to
        /// getDevices.
        /// </summary>
        private const int MAX_SWITCHES = 8;
        private const int plxStatusStart = 512;
        /// <summary>
        /// Last message passed to writeEventLogOnce, used to drop immediate repeats.
        /// </summary>
        private static string lastLogEntry;

        /// <summary>
        /// Lists each PCI-to-PCI bridge visible to PlxApi with its bus numbers. Devices are found
        /// one index at a time with no vendor filter until a find fails; a failed register read
        /// also ends the loop, because the reads write into the same status the loop condition
        /// tests.
        /// </summary>
        private static List<plx.bridge> getBridges()
        {
            List<plx.bridge> bridges = new List<plx.bridge>();

            deviceKey key = new deviceKey();
            plxStatus status = plxStatus.ApiSuccess;
            // 255*255 caps the walk at 65025 indices, which still fits in the ushort counter.
            for (ushort i = 0; i < 255*255 && status == plxStatus.ApiSuccess; i++)
            {
                key.Revision = 255;
                key.bus= key.slot= key.function= 255;
                key.SubDeviceId = 65535;
                key.DeviceId = key.SubVendorId = 65535;
                key.VendorId = 65535;  // Don't qualify the find

                status = PlxPci_DeviceFind(ref key, i);
                if (status != plxStatus.ApiSuccess)
                    break;

                // Find the bus number.  Is this a bridge?
                UInt32 pciData = PlxPci_PciRegisterRead(key.bus, key.slot, key.function, (ushort)configHeader.headerType, out status);
                // Bit 16 of the dword at 0x0C is bit 0 of the header type byte, 1 for a bridge
                // header; e.g. 0x00810000 (multi-function bridge) still yields 1, since the mask
                // ignores bit 7.
                byte type = (byte)((pciData >> 16) & 0x1);
                if (type == 1)
                {
                    bridge transparentBridge = new bridge();

                    // Read its PCI bus id.
                    UInt32 busnum = PlxPci_PciRegisterRead(key.bus, key.slot, key.function, (ushort)configHeader.busNumber, out status);
                    transparentBridge.vendorID = key.VendorId;
                    transparentBridge.deviceID = key.DeviceId;
                    // Example: busnum 0x00050403 gives primary bus 3, secondary 4 and subordinate
                    // 5.
                    transparentBridge.primaryBus = (byte)busnum;
                    transparentBridge.secondaryBus = (byte)(busnum >> 8);
                    transparentBridge.subordinateBus = (byte)(busnum >> 16);
                    transparentBridge.slot = key.slot;
                    transparentBridge.function = key.function;
                    bridges.Add(transparentBridge);
                }
            }

            return bridges;
        }

        /// <summary>
        /// Rebuilds adapters from the PCI bus and returns how many switches were kept. Each device
        /// with the plx vendor ID is opened: an upstream port 0 starts a new switch, and any other
        /// port joins the switch whose internal bus equals that port's primary bus. Switches are
        /// then linked into cascades, the host interface is looked up, and the array is trimmed.
        /// </summary>
        public static int scanDevices()
        {
            adapters = new plxSwitch[MAX_SWITCHES];

            deviceKey key = new deviceKey();
            deviceObject device = new deviceObject();
            plxStatus status = plxStatus.ApiSuccess;
            int index = 0;

            // At most 128 PLX functions are examined. The scan ends on the first failure,
            // including "no more devices".
            for (ushort deviceNumber = 0; deviceNumber < 128 && status == plxStatus.ApiSuccess; deviceNumber++)
            {
                key.Revision = 255;
                key.bus = key.slot = key.function = 255;
                key.SubDeviceId = 65535;
                key.DeviceId = key.SubVendorId = 65535;
                key.VendorId = (ushort)pciVendorID.plx;
                status = PlxPci_DeviceFind(ref key, deviceNumber);
                if (status == plxStatus.ApiSuccess)
                {
                    // A failed open ends the scan, because the loop condition tests status.
                    status = PlxPci_DeviceOpen(ref key, out device);
                    if (status == plxStatus.ApiSuccess)
                    {
                        // The low byte of the bus-number register is the primary bus; when the
                        // read fails getBusNumber gives 0x00FFFFFF, so primaryBus becomes 255.
                        byte primaryBus = (byte)getBusNumber(device);   // New secondary for cascades!
                        plxSwitch parentSwitch = null;
                        // Only switches added earlier in this scan are searched, so a port
                        // attaches only when its switch's upstream port has a lower device number;
                        // if several switches match, the last one wins.
                        foreach (plxSwitch ad in adapters)
                            if (ad != null && ad.internalBus == primaryBus)
                                parentSwitch = ad;

                        portProp prop = new portProp();
                        prop.PortType = portType.plxPortUnknown;
                        PlxPci_GetPortProperties(ref device, out prop);
                        // Port 0 of upstream type marks the top of a switch; any other port is
                        // treated as belonging to a switch already found.
                        if (prop.PortNumber == 0 && prop.PortType == portType.plxPortUpstream)
                        {
                            plxSwitch ad = new plxSwitch(device, prop);
                            // Switches gpuXpander does not accept as Xpander or HIC are dropped,
                            // and their ports then find no parent and are skipped.
                            if (gpuXpander.isXpander(ad, false) || gpuXpander.isHIC(ad))
                                adapters[index++] = ad;
                        }
                        else if (parentSwitch != null)
                        {
                            // addPort returns the slot it used; a value past the ports array means
                            // the port did not fit, which is logged and otherwise ignored.
                            int outIndex = parentSwitch.addPort(device, prop);
                            if (outIndex >= parentSwitch.ports.Length)
                                writeEventLogOnce("Failed to add port# " + outIndex + " to switch " + parentSwitch.ToString() + " portCount = " + parentSwitch.portCount);
                        }
                        // The close result goes into status, so a failed close also ends the scan.
                        status = PlxPci_DeviceClose(ref device);
                    }
                }
                else if (status != plxStatus.ApiInvalidDeviceInfo && status != plxStatus.ApiConfigAccessFailed)
                {
                    // ApiInvalidDeviceInfo and ApiConfigAccessFailed count as the normal end of
                    // the list; any other failed find is logged and printed before the loop stops.
                    string msg = "PCI device scan Failed: " + status;
                    writeEventLogOnce(msg);
                    Console.WriteLine(msg);
                }
            }

            plxSwitch lastDownstream = null;
            // Each pair of distinct switches is compared. When ad1 has a downstream port on ad3's
            // upstream bus, ad3 sits below ad1 and both links are set; if ad1 feeds several
            // switches, downstreamSwitch keeps the last one found.
            foreach (plxSwitch ad1 in adapters) if (ad1 != null)
                {
                    foreach (plxSwitch ad3 in adapters)
                        if (ad1 != ad3 && ad3 != null && ad1.hasDownstreamPort(ad3.upstreamBus))
                        {
                            ad1.downstreamSwitch = ad3;  // ad1 = upstream for ad3
                            ad3.setUpstreamSwitch(ad1);
                            lastDownstream = ad3;
                        }
                }


            // Now find the PLX Host Interface
            key.Revision = 255;
            key.bus = key.slot = key.function = 255;
            key.SubDeviceId = 65535;
            key.SubVendorId =  65535;
            // Only the first device (index 0) with the ti vendor ID and xio2000 device ID is
            // looked up, and a BusLink is created for its bus.
            key.VendorId = (ushort)pciVendorID.ti;
            key.DeviceId = (ushort)pciDeviceID.xio2000;
            status = PlxPci_DeviceFind(ref key, 0);
            if (status == plxStatus.ApiSuccess)
            {
                new BusLink(key.bus);

                // Add host interface as a downstream port for upstream adapter
                foreach (plxSwitch ad in adapters)
                    if (ad != null && ad.hasDownstreamPort(key.bus))
                    {
                    }
            }

            // Trims to the switches kept; they were stored in order from slot 0, so every
            // remaining entry is non-null.
            Array.Resize<plxSwitch>(ref adapters, index);

            // Each switch then resizes its own ports array.
            foreach (plxSwitch ad in adapters)
                if (ad != null)
                    ad.resizePorts();

            return adapters.Length;
            
        }

        /// <summary>
        /// Collects display-class devices with the nvidia vendor ID first, then with ati, so the
        /// list keeps that order.
        /// </summary>
        internal static List<pciDevice> gpuScan()
        {
            List<pciDevice> gpus = new List<pciDevice>();
            // Find nVidia 
            addGpus(gpus, pciVendorID.nvidia);

            // Find ATI
            addGpus(gpus, pciVendorID.ati);
            return gpus;
        }

        /// <summary>
        /// Walks devices of one vendor by increasing index until a find fails and appends those
        /// whose class code is 0x03, the PCI display-controller class. A failed class read skips
        /// only that one device.
        /// </summary>
        private static void addGpus(List<pciDevice> gpuDevices, pciVendorID vendorId)
        {
            deviceKey key = new deviceKey();
            plxStatus status = plxStatus.ApiSuccess;

            // Find all devices of this vendor
            ushort numDevice = 0;
            while (status == plxStatus.ApiSuccess)
            {
                key.Revision = 255;
                key.bus = key.slot = key.function = 255;
                key.SubDeviceId = 65535;
                key.DeviceId = key.SubVendorId = 65535;
                key.VendorId = (ushort)vendorId;
                status = PlxPci_DeviceFind(ref key, numDevice);
                if (status == plxStatus.ApiSuccess)
                {
                    plxStatus readStatus;   // its own, so a failed read does not end the loop
                    UInt32 device_config = PlxPci_PciRegisterRead(key.bus, key.slot, key.function, (ushort)configHeader.classCode, out readStatus);
                    // The class code is the top byte of the dword at 0x08, e.g. 0x03000000 >> 24 =
                    // 0x03, while a bridge reading 0x06040000 gives 0x06 and is skipped.
                    if (readStatus == plxStatus.ApiSuccess && (device_config >> 24) == 0x03)    // device_class 
                    {
                        // pciDevice keeps the whole class dword; vendor and device IDs come from
                        // the key the find filled in.
                        pciDevice gpu = new pciDevice(key.bus, key.slot, key.function, device_config);
                        gpu.vendorId = key.VendorId;
                        gpu.deviceId = key.DeviceId;
                        gpuDevices.Add(gpu);
                    }
                }

                numDevice++;
            }

            // The loop exits only when a find fails, so status here is that find's result; the
            // end-of-list codes are not logged.
            if (status != plxStatus.ApiInvalidDeviceInfo && status != plxStatus.ApiConfigAccessFailed)
            {
                String msg = "PCI vendor scan Failed: " + status;
                writeEventLogOnce(msg);
                Console.WriteLine(msg);
            }

        }

        /// <summary>
        /// Places GPUs on the downstream ports of each Xpander switch and returns the GPUs from
        /// gpuDevices that landed on no port. Run it after scanDevices, since it reads adapters; it
        /// rewrites each visited port's pciDevices and deviceCount.
        /// </summary>
        internal static pciDevice[] scanBuses(List<pciDevice> gpuDevices)
        {
            // We don't know which port comes before another, so need
            // to utilize an intermediary primitive arrays.
            List<pciDevice> notScanned = new List<pciDevice>();            
            // A separate copy lets matches be removed while gpuDevices itself is still being
            // iterated below.
            foreach (pciDevice p in gpuDevices)
                notScanned.Add(p);

            foreach (plxSwitch xio in adapters)
            {
                if (xio != null && gpuXpander.isXpander(xio, false))
                    foreach (plxSwitch.port port in xio.ports)
                    {
                        if (port == null)
                        {
                            // Host interface apparently
                        }
                        else if (port.portType != portType.plxPortDownstream ||
                                 gpuXpander.hasDownstreamSwitch(xio, port))
                        {
                            Array.Resize<pciDevice>(ref port.pciDevices, 0);  // No downstream port = no GPU
                            continue;
                        }
                        else
                        {
                            // arrayindex counts GPUs placed on this port and indexes
                            // port.pciDevices directly, so that array needs a slot for each placed
                            // device.
                            byte arrayindex = 0;
                            // getDevices appends into the shared devices buffer at deviceIndex, so
                            // both are reset before each port's walk; the buffer holds at most
                            // MAX_SWITCHES devices.
                            devices = new pciDevice[MAX_SWITCHES];
                            deviceIndex = 0;
                            getDevices(port.secondaryBus);
                            // Trimming to deviceIndex leaves only the devices actually found.
                            Array.Resize<pciDevice>(ref devices, deviceIndex);
                            for (int scannedIndex = 0; scannedIndex < devices.Length && scannedIndex < MAX_SWITCHES; scannedIndex++)
                            {
                                pciDevice scanned = devices[scannedIndex];
                                foreach (pciDevice p in gpuDevices)
                                {
                                    // A device under the port that Equals a listed GPU is replaced
                                    // by the list's own instance, so the caller's objects end up
                                    // on the port and drop out of notScanned.
                                    if (scanned.Equals(p))
                                    {
                                        scanned = p;
                                        notScanned.Remove(scanned);
                                        port.pciDevices[arrayindex] = scanned;
                                        port.pciDevices[arrayindex].vendorId = scanned.vendorId;
                                        port.pciDevices[arrayindex].deviceId = scanned.deviceId;
                                        arrayindex++;
                                        break;
                                    }
                                }
                            }
                            // When devices were found but none matched a listed GPU, the first one
                            // found is still placed on the port, giving deviceCount 1.
                            if (devices.Length > 0 && arrayindex == 0)  // Virtual GPU?
                            {
                                port.pciDevices[arrayindex] = devices[0];
                                port.pciDevices[arrayindex].vendorId = devices[0].vendorId;
                                port.pciDevices[arrayindex].deviceId = devices[0].deviceId;
                                arrayindex++;
                            }
                            // The port's array shrinks to the placed count, e.g. two matches leave
                            // a two-element array and deviceCount 2.
                            Array.Resize<pciDevice>(ref port.pciDevices, arrayindex);
                            port.deviceCount = arrayindex;
                        }
                    }
            }

            return notScanned.ToArray();
        }

        /// <summary>
        /// Shared output buffer and fill count for getDevices, reset by scanBuses before each walk.
        /// </summary>
        static pciDevice[] devices;
        static int deviceIndex = 0;
        /// <summary>
        /// Walks bus busNumber by device index and, through bridges, the buses below it, storing
        /// non-bridge devices into devices at deviceIndex. A call returns as soon as it stores one
        /// device, so each bus level adds at most one directly. A PCI-to-PCI bridge (class 0x06,
        /// subclass 0x04) leads to a recursive call on its secondary bus. The loop stops when
        /// devices is full or a find, the bus-number read or a close fails.
        /// </summary>
        private static void getDevices(byte busNumber)
        {
            plxStatus status = plxStatus.ApiSuccess;
            deviceKey key = new deviceKey(), lastKey = new deviceKey();

            UInt32 pdata = 0;
            ushort index = 0;

            while (deviceIndex < devices.Length && status == plxStatus.ApiSuccess)
            {
                // lastKey holds the previous pass's key, so after a failed find it still describes
                // the last device found on this bus.
                lastKey = key;
                // Only bus is fixed; the remaining search fields are all-ones wildcards.
                key = new deviceKey();
                key.bus = busNumber;
                key.Revision = 255;
                key.slot = key.function = 255;
                key.SubDeviceId = 65535;
                key.DeviceId = key.VendorId = key.SubVendorId = 65535;

                status = PlxPci_DeviceFind(ref key, index);
                if (status == plxStatus.ApiSuccess)
                {
                    deviceObject device = new deviceObject();
                    status = PlxPci_DeviceOpen(ref key, out device);

                    pdata = PlxPci_PciRegisterReadFast(ref device, (ushort)configHeader.classCode, out status);
                    // Both reads write the same status, so only the bus-number read's result
                    // decides what follows.
                    UInt32 busnum = PlxPci_PciRegisterReadFast(ref device, (ushort)configHeader.busNumber, out status);

                    if (status == plxStatus.ApiSuccess)
                    {
                        // Only add it if it is not a pci-pci bridge.
                        status = PlxPci_DeviceClose(ref device);
                        // Example: pdata 0x06040001 gives cc 0x06 and sc 0x04, a bridge to descend
                        // into; 0x03000000 gives cc 0x03 and is stored.
                        byte cc = (byte)(pdata >> 24);
                        byte sc = (byte)(pdata >> 16);
                        if (cc != 0x6 || sc != 0x4)
                        {
                            devices[deviceIndex] = new pciDevice(key.bus, key.slot, key.function, pdata);
                            devices[deviceIndex].vendorId = key.VendorId;
                            devices[deviceIndex].deviceId = key.DeviceId;
                            deviceIndex++;
                            // Returning here means no further devices on this bus are visited.
                            return;
                        }

                        // If it is then save the secondary bus number and scan it.
                        byte newbusnumber = (byte)(busnum >> 8);
                        getDevices(newbusnumber);
                    }
                    else
                        PlxPci_DeviceClose(ref device);
                }
                index++;
            }

            // When nothing has been stored yet and the last device found has a nonzero bus and
            // DeviceId, that device becomes the only entry, even if it was a bridge, with the
            // class dword from the last read; inner recursive calls can take this path too.
            if (deviceIndex == 0 & lastKey.bus != 0 & lastKey.DeviceId != 0)
            {
                devices[0] = new pciDevice(lastKey.bus, lastKey.slot, lastKey.function, pdata);
                devices[0].vendorId = lastKey.VendorId;
                devices[0].deviceId = lastKey.DeviceId;
                deviceIndex = 1;
            }
            // The final status may come from a find, a close or the bus-number read; only codes
            // other than the two end-of-list ones are logged and printed.
            if (status != plxStatus.ApiInvalidDeviceInfo && status != plxStatus.ApiConfigAccessFailed)
            {
                string msg = "PCI bus scan Failed: " + status;
                writeEventLogOnce(msg);
                Console.WriteLine(msg);
            }
        }

        /// <summary>
        /// Appends count placeholder switches built from zeroed deviceObject and portProp values.
        /// Each stored switch gets adapterNumber 0x00a07919 and DeviceId 0x8624 before
        /// identifyAdapter runs.
        /// </summary>
        internal static void emulate(int count)
        {
            // New entries start at the old length, so switches already in adapters are kept.
            int index = adapters.Length;
            Array.Resize(ref adapters, adapters.Length + count);

            for (int i = index; i < adapters.Length; i++)
            {
                deviceObject d = new plx.deviceObject();
                portProp startPortProperties = new portProp();

                plxSwitch e = new plxSwitch(d, startPortProperties);
                e.adapterNumber = 0x00a07919;
                // The downstream type is set after the constructor call, so only addPort sees it;
                // the port at index 1 is then given secondary bus 1 and one device with the ati
                // vendor ID on bus 7.
                startPortProperties.PortType = portType.plxPortDownstream;
                e.addPort(d, startPortProperties);
                e.portCount = 2;
                e.resizePorts();
                e.ports[1].secondaryBus = 1;
                e.ports[1].deviceCount = 1;
                e.ports[1].pciDevices[0] = new pciDevice(7, 0, 0, 0);
                e.ports[1].pciDevices[0].bus = 7;
                e.ports[1].pciDevices[0].vendorId = (ushort)pciVendorID.ati;
                e.ports[1].pciDevices[0].deviceId = 0x5159;
                // f, built from the same zeroed device and properties, is the switch stored in
                // adapters.
                plxSwitch f = new plxSwitch(d, startPortProperties);
                f.adapterNumber = 0x00a07919;
                f.deviceKey.DeviceId = 0x8624;
                f.identifyAdapter();
                adapters[i] = f;
            }
        }
        /// <summary>
        /// Writes msg as a warning unless it equals the previous message, so a failure repeated on
        /// every scan is logged once until a different message arrives. Write errors are swallowed,
        /// and lastLogEntry is updated either way. msg must not be null, since Equals is called on
        /// it.
        /// </summary>
        private static void writeEventLogOnce(string msg)
        {
            if (msg.Equals(lastLogEntry))
                return;
            try
            {
                eventLog.WriteEntry(msg, EventLogEntryType.Warning);
            }
            catch { };
            lastLogEntry = msg;
        }


        /// <summary>
        /// Returns 0 for an index past the end of adapters; switchNumber must not be negative.
        /// </summary>
        private static UInt32 getLinkStatus(int switchNumber)
        {
            if (switchNumber >= adapters.Length)
                return 0x0;

            return adapters[switchNumber].getPhysicalLinkStatus();
        }

        /// <summary>
        /// Returns the raw bus-number dword, with primary, secondary and subordinate in its low
        /// three bytes, or 0x00FFFFFF when the read fails, which makes each of those bytes 255. The
        /// device is passed by value, so the native call works on a copy.
        /// </summary>
        internal static UInt32 getBusNumber(deviceObject device)
        {
            plxStatus stat;
            UInt32 busnum = PlxPci_PciRegisterReadFast(ref device, (ushort)configHeader.busNumber, out stat);

            if (stat != plxStatus.ApiSuccess)
                return 0x00FFFFFF;

            return busnum;
        }


        private const int SC_MANAGER_ALL_ACCESS = 0xf003f;

        // Install the service
        public static exitCode installService(string path)
        {
            // Ensure previous installation not exist.
            ServiceController sc = getServiceController();
            uint retVal;
            // An existing driver service is stopped and deleted first; any nonzero uninstall
            // result aborts with unInstallFailed.
            if (sc != null)
            {
                retVal = uninstallService();
                if (retVal != 0)
                    return exitCode.unInstallFailed;
            }

            IntPtr sManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            // OpenSCManager returns null (IntPtr.Zero) on failure.
            if (sManager == IntPtr.Zero)
                return exitCode.installFailed;

            // A null path keeps the current PathName; otherwise the image becomes dir\PlxSvc.sys,
            // and that value stays in place for later installs.
            if (path != null)
                PathName = path + @"\" + ServiceName + ".sys";

            // Registers the driver with the settings fields; SC_MANAGER_ALL_ACCESS doubles as the
            // access requested on the new service handle.
            IntPtr mHandle = CreateService(sManager, ServiceName, DisplayName,
                SC_MANAGER_ALL_ACCESS, ServiceType, StartMode, ErrorControl,
                PathName, null, null, null, null, null);

            // The manager handle is closed before the result is checked, so both paths release it.
            CloseServiceHandle(sManager);
            if (mHandle == IntPtr.Zero)
            {
                int res = Marshal.GetLastWin32Error();
                // ERROR_SERVICE_EXISTS gets its own code; every other failure maps to
                // installFailed.
                if (res == (int)errorCode.ERROR_SERVICE_EXISTS)
                    return exitCode.serviceExists;
                return exitCode.installFailed;
            }

            CloseServiceHandle(mHandle);
            // Success is reported only once startService has the driver running.
            return startService();
        }

        // Uninstall the service.
        public static uint uninstallService()
        {
            // Attempt to stop and uninstall service.
            ServiceController sc = getServiceController();

            // A missing driver service counts as success (0). Otherwise 2 means it could not be
            // stopped within 10 seconds, 1 means the WMI delete threw, and any other value is the
            // Delete method's own return code, 0 on success.
            if (sc == null)
                return 0;

            try
            {
                // Refresh makes Status reflect the service's current state rather than a cached
                // one.
                sc.Refresh();
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped,
                        TimeSpan.FromSeconds(10));
                }
            }
            catch (Exception)
            {
                return 2;
            }

            // Now that we are sure the service controller is stopped, delete it.
            try
            {
                // Deletion goes through WMI: the Win32_BaseService instance named ServiceName is
                // loaded with Get, and Delete's return value is passed back unchanged.
                ManagementObject service = new ManagementObject(@"Win32_BaseService.Name=""" + ServiceName + @"""");
                service.Get();
                uint retVal = (uint)service.InvokeMethod("Delete", null);
                return retVal;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Goes through startService, so checking also starts a stopped driver.
        /// </summary>
        internal static bool isServiceUp()
        {
            return startService() == exitCode.good;
        }
        /// <summary>
        /// ServiceController.GetDevices lists only driver services, and the name match is exact and
        /// case-sensitive; null when nothing matches.
        /// </summary>
        public static ServiceController getServiceController()
        {
            // Attempt to retrieve service.
            foreach (ServiceController a in ServiceController.GetDevices())
            {
                if (a.ServiceName == ServiceName)
                    return a;
            }
            return null;
        }

        /// <summary>
        /// A running service returns good at once; otherwise it is started with a wait of up to 10
        /// seconds. A failed start or a timeout is passed to cvAgent.writeEventLogOnce and mapped
        /// to serviceUnavailable.
        /// </summary>
        private static exitCode startService(ServiceController sc)
        {
            if (sc == null)
                return exitCode.serviceUnavailable;

            if (sc.Status == ServiceControllerStatus.Running)
                return exitCode.good;

            try
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running,
                    TimeSpan.FromSeconds(10));
                return exitCode.good;
            }
            catch (Exception ex)
            {
                cvAgent.writeEventLogOnce(ex.Message, EventLogEntryType.Warning);
                return exitCode.serviceUnavailable;
            }
        }
        // Start the service.
        public static exitCode startService()
        {
            // Looks the controller up afresh on each call.
            return startService(getServiceController());
        }

        /// <summary>
        /// Stops then starts the driver, waiting up to 5 seconds for the stop and 10 for the start;
        /// any exception, a timeout included, gives serviceUnavailable.
        /// </summary>
        internal static exitCode restartService()
        {
            ServiceController sc = getServiceController();
            if (sc == null)
                return exitCode.serviceUnavailable;

            try
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                return exitCode.good;
            }
            catch (Exception)
            {
                return exitCode.serviceUnavailable;
            }
        }


        /// <summary>
        /// Returns major, minor and revision as three bytes, or null when the native call fails.
        /// </summary>
        internal static byte[] getApiVersion()
        {
            byte vmajor = 0;
            byte vmin = 0;
            byte vrev = 0;

            plxStatus retVal = PlxPci_ApiVersion(out vmajor, out vmin, out vrev);

            if (retVal != plxStatus.ApiSuccess)
                return null;
            byte[] version = { vmajor, vmin, vrev };
            return version;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Exit codes: uninstall returns uninstallService's value, install returns the exitCode
            // number, 3 when the automatic install fails, 4 on any exception, otherwise 0.
            try
            {
                // ToLower makes the match case-insensitive, e.g. INSTALL works; only the first
                // argument is read.
                if (args.Length > 0 && args[0].ToLower() == "uninstall")
                {
                    return (int)uninstallService();
                }
                else if (args.Length > 0 && args[0].ToLower() == "install")
                {
                    return (int)installService(null);
                }

                // Make sure service is running
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // On Windows NT platforms a missing driver service is installed before
                    // scanning, and the controller is then fetched again to print its status.
                    ServiceController sc = getServiceController();
                    if (sc == null)
                    {
                        exitCode retVal = installService(null);
                        if (retVal != exitCode.good)
                        {
                            Console.WriteLine("Service not installed, and installation failed with exit code: " + retVal);
                            return 3;
                        }
                    }
                    sc = getServiceController();
                    Console.WriteLine("Service Status: " + sc.Status);
                }

                // Without the API version the tool stops before any scan.
                byte[] version = getApiVersion();
                if (version == null)
                {
                    Console.WriteLine("Unable to retrieve version");
                    return 0;  // not an error but irregular.
                }
                Console.WriteLine("API Version " + version[0] + "." + version[1] + "." + version[2]);

                // Fills adapters; the loop below reads each entry without a null check, which the
                // trim in scanDevices allows.
                scanDevices();

                Console.WriteLine("Found " + adapters.Length + " Ixleria Switch" + (adapters.Length != 1 ? "es" : ""));
                foreach (plxSwitch xio in adapters)
                {
                    deviceKey key = xio.deviceKey;
                    String modelStr;
                    // HIC is checked first, so a switch matching both tests is reported as HIC.
                    if (gpuXpander.isHIC(xio))
                    {
                        modelStr = "HIC";
                    }
                    else if (gpuXpander.isXpander(xio, true))
                    {
                        modelStr = "Xpander";
                        Console.WriteLine("Found Xpander. Restarting system in 15 seconds . . . ");
                        // Finding an Xpander schedules a system restart: shutdown.exe -r -t 15
                        // restarts after 15 seconds while the listing goes on.
                        Process.Start("shutdown.exe", "-r -t 15");
                    }
                    else
                    {
                        modelStr = "???????";
                    }

                    Console.WriteLine(modelStr + " "
                        + xio.adapterNumber.ToString("X") + " "
                        + key.DeviceId.ToString("X") + " "
                        + xio.portCount
                        + " ports, upstream bus = " + xio.upstreamBus + ", internal bus = " + xio.internalBus);
                    foreach (plxSwitch.port p in xio.ports)
                    {
                        portProp portProperties = p.portProperties;
                        // Each port line ends with its maximum link width, e.g. x16.
                        Console.WriteLine(p.ToString()+" x"+ portProperties.MaxLinkWidth);

                    }
                    string downstreamStr = "None", upstreamStr = "None";
                    if (xio != null)
                    {
                        if (xio.downstreamSwitch != null)
                            downstreamStr = xio.downstreamSwitch.adapterNumber.ToString("X") + "/" + xio.downstreamSwitch.plxChip.ToString("X");
                        if (xio.upstreamSwitch != null)
                            upstreamStr = xio.upstreamSwitch.adapterNumber.ToString("X") + "/" + xio.upstreamSwitch.plxChip.ToString("X");
                    }
                    Console.WriteLine("Downstream switch = " + downstreamStr + ", Upstream switch = " + upstreamStr);
                }

                // Reads the link status of switch 0; the value is discarded, and with no switches
                // the call returns 0.
                getLinkStatus(0);

                List<pciDevice> gpuDevices = gpuScan();
                foreach (pciDevice p in gpuDevices)
                    Console.WriteLine("GPU at " + p);
                getBridges();

                // Console.Read blocks until input arrives, which keeps the output on screen.
                Console.WriteLine("Press any key to stop program");
                Console.Read();
                return 0;
            }
            catch (Exception e)
            {
                // Any exception ends the run with its message, stack trace and exit code 4.
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return 4;
            }
        }
    }
}    
