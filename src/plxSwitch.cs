/*
 * Models one PLX PCI Express switch through the PLX API. When the constructor gets hardware port
 * 0, it reads the configuration EEPROM into an eeprom image, derives the adapter number, revisions
 * and serial number from mapped registers, picks the chip's GPIO layout and reads the board index.
 * Register helpers open the port's device, work at the offset plus 0x1000 times its port number
 * and close it again, returning 0xffffffff for a failed read. update caches the GPIO values that
 * the power and fan queries test, repeated getPerfStats calls gather errors and link use per port,
 * and updateEeprom writes a predefined image and then verifies it by reading it back.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace com.ixleria.allerel
{
    /// <summary>
    /// One instance stands for one switch chip and collects its ports as they are discovered. The
    /// first port passed in always lands at index 0, so port index 0 is the one the identity and
    /// GPIO methods read. Instances link into a chain through upstreamSwitch, and setUpstreamSwitch
    /// also marks a switch remote, which changes which port getLinkWidth reads.
    /// </summary>
    public sealed class plxSwitch
    {
        /// <summary>
        /// Capacity of ports before resizePorts trims it. Once the array is full, addPort stores
        /// nothing and returns the count unchanged.
        /// </summary>
        internal const int MAX_PORTS = 16;
        /// <summary>
        /// Length of every port's pciDevices array.
        /// </summary>
        internal const int MAX_DEVICES = 8;
        const int EEPROM_ROWS = 64;
        /// <summary>
        /// Set only when the constructor receives hardware port 0, from that port's key. eepromRead
        /// and eepromWrite open the device through it, and getDeviceID and getPhyLayerControl read
        /// its DeviceId.
        /// </summary>
        internal plx.deviceKey deviceKey;
        /// <summary>
        /// Number of filled slots in ports. addPort uses it as the next index and resizePorts uses
        /// it as the final length.
        /// </summary>
        internal int portCount = 0;
        internal plxSwitch upstreamSwitch = null;
        internal plxSwitch downstreamSwitch = null;
        /// <summary>
        /// Becomes true once setUpstreamSwitch gets a non-null switch, and nothing here resets it
        /// to false. getLinkWidth then reads port index 0 instead of index 1.
        /// </summary>
        internal bool isRemote = false;
        /// <summary>
        /// Holds the value after identifyAdapter's rewrite, not always the raw register. It selects
        /// the EEPROM images and the redundant-power bit.
        /// </summary>
        internal uint adapterNumber = 0;
        /// <summary>
        /// Both revisions come from identifyAdapter. They are either bytes 0 and 1 of the revision
        /// register, or 4-bit fields of the adapter-number register plus one when its bit 28 is
        /// set.
        /// </summary>
        internal byte boardRevision;
        internal byte eepromRevision;
        /// <summary>
        /// Bit 31 of the raw adapter-number register when bit 28 is set; 0 otherwise.
        /// </summary>
        internal byte acsDisabled = 0;
        /// <summary>
        /// 1 once a fatal-error bit has been seen on any port. The constructor sets it from port
        /// index 0, and getErrors only ORs further bits in, so nothing here clears it.
        /// </summary>
        internal byte fatalErrorDetected = 0;
        /// <summary>
        /// Bits 0 to 2; getErrors ORs them into every status value it writes back.
        /// </summary>
        const int errorReportingBitMask = 7; // only report correctable, non-fatal, or fatal
        /// <summary>
        /// The three GPIO objects exist only after the constructor has handled hardware port 0.
        /// update and the power and fan methods dereference them, so those methods need that path
        /// to have run.
        /// </summary>
        internal gpioInputRegister gpioInput = null;
        internal gpioOutputRegister gpioOutput = null;
        internal gpioDirectionRegister gpioDirection = null;
        /// <summary>
        /// Inclusive bit range 20 to 25 of the link status and control register, which getLinkWidth
        /// masks and shifts down.
        /// </summary>
        private bits negotiatedLinkWidth = new bits (25, 20);
        /// <summary>
        /// Filled from index 0 upward by addPort. Empty slots stay null until resizePorts cuts the
        /// array to portCount.
        /// </summary>
        internal port[] ports = new port[MAX_PORTS];
        /// <summary>
        /// 0xff and 0xffffffff mark values that are not known yet. The bus numbers come from port
        /// 0's primary and secondary bus, boardIndex from getBoardIndex and serialNumber from
        /// identifyAdapter.
        /// </summary>
        internal byte internalBus = 0xff;
        internal byte upstreamBus = 0xff;
        internal byte boardIndex = 0xff;
        internal uint serialNumber = 0xffffffff;
        /// <summary>
        /// Starts as a two-word image whose byte count is 0, which gives an empty table. Until
        /// eepromRead replaces it, getValue returns 0xffffffff and getData yields only the two
        /// header words.
        /// </summary>
        internal eeprom rom = new eeprom (new UInt16[2]);
        /// <summary>
        /// Device ID of port 0. Every chip-specific branch in the GPIO, board-index, power, fan,
        /// temperature and error code compares against it.
        /// </summary>
        internal UInt16 plxChip;
        /// <summary>
        /// Raw 10-bit reading that update refreshes on the 0x8780 and 0x8796 chips only; 0xffff
        /// means it was never read.
        /// </summary>
        internal UInt16 temperature = 0xffff;

        #region enums

        /// <summary>
        /// Offsets within one port's register block. plxRegisterRead and plxRegisterWrite add
        /// 0x1000 times the port's hardware number to reach that port's copy.
        /// </summary>
        enum registers : uint
        {
            deviceStatusAndControl = 0x70,
            linkStatusAndControl = 0x78,
            adapterNumber = 0x104,
            revision = 0x108,
            pexLaneGood = 0x1f4, // link widths good
            sensors = 0x210,
            portConfiguration = 0x224,
            i2cConfiguration = 0x294,
            ingressPortEnable = 0x668,
            /// <summary>
            /// update takes bits 16 to 25 of this register as the temperature.
            /// </summary>
            temperatureSensor = 0xbac,
            rxErrorCount = 0xbf0, // reset on read
            badTLPCount = 0xFAC, // reset on read
            badDLLPCount = 0xFB0, // reset on read
            correctableErrorStatus = 0xfc4 // reset on read
        }

        /// <summary>
        /// Bit positions within the device status and control value, used as shift counts by the
        /// constructor and by getErrors.
        /// </summary>
        enum deviceStatusAndControl
        {
            correctableErrorDetected = 16,
            nonFatalErrorDetected = 17,
            fatalErrorDetected = 18
        }

        /// <summary>
        /// Passed to PlxPci_PerformanceMonitorControl: perfTimer starts monitoring in its
        /// constructor and stops it in stop.
        /// </summary>
        enum PERF_CMD : UInt32
        {
            PERF_CMD_START = 0,
            PERF_CMD_STOP = 1
        }

        #endregion

        #region platform specific P/invoke methods

        /// <summary>
        /// Reads 32 bits at an offset in the chip's mapped register space. The status arrives
        /// through the out parameter, and the callers here use the returned value only when that
        /// status is ApiSuccess.
        /// </summary>
        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
            static extern UInt32 PlxPci_PlxMappedRegisterRead (
                ref plx.deviceObject device,
                UInt32 offset, // register offset
                out plx.plxStatus status);

        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
            static extern plx.plxStatus PlxPci_PlxMappedRegisterWrite (
                ref plx.deviceObject device,
                UInt32 offset, // register offset
                UInt32 value);

        /// <summary>
        /// Fills perf for an open device. perfTimer calls it before starting the monitor and
        /// resetting the counters, since those calls take the same perf.
        /// </summary>
        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
            static extern plx.plxStatus PlxPci_PerformanceInitializeProperties (
                ref plx.deviceObject device,
                ref perfProp perf);

        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
            static extern plx.plxStatus PlxPci_PerformanceMonitorControl (
                ref plx.deviceObject device,
                PERF_CMD command);

        /// <summary>
        /// The count argument is always 1 here because perf is a single structure, not an array.
        /// </summary>
        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
            static extern plx.plxStatus PlxPci_PerformanceResetCounters (
                    ref plx.deviceObject device,
                    ref perfProp perf,
                    byte numOfObjects);

        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
            static extern plx.plxStatus PlxPci_PerformanceGetCounters (
                    ref plx.deviceObject device,
                    ref perfProp perf,
                    byte numOfObjects);

        /// <summary>
        /// The two overloads differ only in the statistics layout. getStats picks one by
        /// operating-system platform, and elapsedTimeMs is the stopwatch interval since the last
        /// reset.
        /// </summary>
        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
            static extern plx.plxStatus PlxPci_PerformanceCalcStatistics (
                    ref perfProp perf,
                    ref perfStatsWindows stats,
                    UInt32 elapsedTimeMs);

        [DllImport("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
            static extern plx.plxStatus PlxPci_PerformanceCalcStatistics (
                    ref perfProp perf,
                    ref perfStatsLinux stats,
                    UInt32 elapsedTimeMs);

        /// <summary>
        /// EEPROM access is by byte offset, so eepromRead and eepromWrite pass the word index times
        /// 2: word 3 is at offset 6.
        /// </summary>
        [DllImport ("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern plx.plxStatus PlxPci_EepromReadByOffset_16 (
            ref plx.deviceObject device,
            UInt32 offset,
            out UInt16 value);

        [DllImport ("PlxApi.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern plx.plxStatus PlxPci_EepromWriteByOffset_16 (
            ref plx.deviceObject device,
            UInt32 offset,
            UInt16 value);

        #endregion


        #region constructor / destructor

        /// <summary>
        /// The first port handed to a new switch is stored at index 0 because portCount starts at
        /// 0. When its hardware port number is 0, it becomes the source of identity: bus numbers,
        /// chip ID, EEPROM image, adapter number, GPIO layout and board index are all taken through
        /// it.
        /// </summary>
        internal plxSwitch (plx.deviceObject device, plx.portProp portProp)
        {
            addPort(device, portProp);
            // The order matters. deviceKey must be set before eepromRead opens the device, and
            // plxChip before getGPIORegisters and getBoardIndex branch on it. identifyAdapter must
            // run before getGPIORegisters because the 0x8780/0x8796 branch tests adapterNumber.
            // The GPIO layout must exist before getBoardIndex reads gpioInput.register.
            if (portProp.PortNumber == 0)
            {
                deviceKey = ports[0].deviceKey;
                upstreamBus = ports[0].primaryBus;
                internalBus = ports[0].secondaryBus;
                plxChip = deviceKey.DeviceId;
                eepromRead ();
                identifyAdapter ();
                getGPIORegisters ();
                boardIndex = (byte)getBoardIndex ();
            }
            // Reads port index 0 whatever its hardware number. A failed read returns all ones and
            // is taken as no fatal error. For example, a value of 0x00040000 has bit 18 set and
            // gives 1.
            uint dsc = getDeviceStatusAndControl (0);
            uint fed = dsc == 0xffffffff ? 0 : (dsc >> (int)deviceStatusAndControl.fatalErrorDetected) & 1;
            fatalErrorDetected = (byte)fed;
        }
        #endregion

        #region public interface
        /// <summary>
        /// Returns the stored value without reading hardware, so it reflects the last
        /// identifyAdapter call.
        /// </summary>
        public uint AdapterNumber {
            get {
                return adapterNumber;
            }
        }

        public uint getDeviceID ()
        {
            return deviceKey.DeviceId;
        }

        public uint getBoardRevision ()
        {
            return boardRevision;
        }

        public uint getEepromRevision ()
        {
            return eepromRevision;
        }

        public uint getSerialNumber ()
        {
            return serialNumber;
        }

        /// <summary>
        /// retrieves the eeprom values this switch should have
        /// given its adapter number and revision number
        /// </summary>
        /// <returns>array of eeprom revision numbers available</returns>
        public byte[] getEepromUpdates ()
        {
            // Yields null when no predefined image exists for the adapter number, or when none has
            // the switch's board revision.
            return rom.getUpdates (adapterNumber, boardRevision);
        }

        /// <summary>
        /// Looks up the predefined image whose EEPROM revision is rev and replaces rom with it
        /// before writing. preserve then copies the current board revision and serial number into
        /// it, editing only the parsed table, so the shared predefined array stays unchanged. rom
        /// is replaced even when the write later fails; on success, eepromWrite replaces it again
        /// with the read-back image.
        /// </summary>
        public plx.plxStatus updateEeprom (byte rev)
        {
            ushort[] data = eeprom.getEeprom (adapterNumber, rev);
            if (data == null) return plx.plxStatus.InvalidEepromRevision;
            rom = new eeprom (data);
            rom.preserve (boardRevision, serialNumber);
            return eepromWrite ();
        }

        #endregion

        #region PLX-specific registers and methods

        /// <summary>
        /// Both identity reads use port index 0.
        /// </summary>
        internal uint getAdapterNumber ()
        {
            return plxRegisterRead (0, (uint)registers.adapterNumber);
        }

        uint getRevision ()
        {
            return plxRegisterRead (0, (uint)registers.revision);
        }

        /// <summary>
        /// Sets register offsets and bit positions per chip ID. For a chip not listed, and for any
        /// field a branch does not set, offsets stay 0 and fan bits stay 0, while the
        /// redundant-power bits keep their defaults of 5 and 7. update then reads offset 0 of port
        /// 0's block.
        /// </summary>
        void getGPIORegisters ()
        {
            gpioInput = new gpioInputRegister ();
            gpioOutput = new gpioOutputRegister ();
            gpioDirection = new gpioDirectionRegister ();

            if (plxChip == 0x8608)  /* PLX8608 */
            {
                //A02 - control is hard-wired, not via GPIO. But we use register to get 'board index'
                gpioInput.register = 0x63c;   // get the board index
            }
            else if (plxChip == 0x8624)  /* PLX8624 */
            {
                gpioInput.register = 0x63c;
            }
            else if (plxChip == 0x8648)  /* PLX8648 */
            {
                gpioInput.register = 0x640; // for reading board index and fan status
                gpioInput.fanStatusBit = 4;
                gpioOutput.register = 0x648; // for setting fan control
                gpioOutput.fanControlBit = 5;
                gpioDirection.register = 0x630; // for setting gpio direction
                gpioDirection.fanControlGPIODirectionBit = 23;
            }
            else if (plxChip == 0x8680 || plxChip == 0x8696)  /* PLX8680, PLX8696 */
            {
                gpioInput.register = 0x620;   // get the board index
                gpioInput.fanStatusBit = 4;
                gpioInput.powerStatusBit = 8;
                gpioOutput.register = 0x628;
                gpioOutput.fanControlBit = 5;
                gpioDirection.register = 0x60c;
                gpioDirection.fanControlGPIODirectionBit = 17;
            }
            //PLX8700-based. Y03
            else if (plxChip == 0x8724)
            {
                gpioInput.register = 0x61c;   // get the board index
                gpioInput.fanStatusBit = 8;
                gpioInput.powerStatusBit = 7;
                gpioOutput.register = 0x624;
                gpioOutput.fanControlBit = 9;
                gpioDirection.register = 0x600;
                gpioDirection.fanControlGPIODirectionBit = 29;
            }
            //PLX8700-based. Y04
            else if (plxChip == 0x8748 || plxChip == 0x8747)
            {
                gpioInput.register = 0x61c;   // get the board index
                gpioInput.fanStatusBit = 6;
                gpioInput.powerStatusBit = 3;
                gpioOutput.register = 0x624;
                gpioOutput.fanControlBit = 7;
                gpioDirection.register = 0x600;
                gpioDirection.fanControlGPIODirectionBit = 23;
            }
            //PLX8700-based DN003
            else if (plxChip == 0x8780 || plxChip == 0x8796)  /* PLX8780, PLX8796 */
            {
                gpioInput.register = 0x61c;   // get board index and power/fan status info
                gpioInput.fanStatusBit = 2;     // GPIO9
                gpioInput.powerStatusBit = 4; // local aux power  GPIO12
                gpioInput.redundantPowerStatusBit = 5; // redundant aux power GPIO13
                // adapterNumber here is the rewritten value from identifyAdapter, which the
                // constructor runs first.
                if (adapterNumber == 0xa09180 || adapterNumber == 0xa09190)
                    gpioInput.redundantPowerPresentBit = 9; //GPIO27 (RJ-45 RPWR 10/100/100)
                else
                    gpioInput.redundantPowerPresentBit = 6; // GPIO14 (PCIe RPWR)
                gpioOutput.register = 0x624; // power/fan control
                gpioOutput.fanControlBit = 3;  // GPIO6
                gpioDirection.register = 0x600; // power/fan direction control
                gpioDirection.fanControlGPIODirectionBit = 11; // GPIOEN6
            }

        }

        /// <summary>
        /// Turns the GPIO input register into a 3-bit index. For 0x8624, bits 2 and 3 become bits 0
        /// and 1 and bit 7 becomes bit 2: a reading of 0x8C gives 3 | 4 = 7. On 0x8780/0x8796 and
        /// 0x8748/0x8747, bit 2 is always set, so those boards give 4 to 7. A failed read of
        /// 0xffffffff gives 7 on every branch, the same as the fallback.
        /// </summary>
        uint getBoardIndex () {
            UInt32 boardIndex = plxRegisterRead (0, gpioInput.register);
            if (plxChip == 0x8608 ||     // PLX8608
                plxChip == 0x8647 ||     // PLX8647
                plxChip == 0x8648 ||     // PLX8648
                plxChip == 0x8680 ||     // PLX8680
                plxChip == 0x8696)     // PLX8696
            {
                return boardIndex & 7;
            }
            else if (plxChip == 0x8780 || plxChip == 0x8796) {  // PLX8780, PLX8796
                uint di = (boardIndex & 3);
                return di | 4;
            }
            else if (plxChip == 0x8624) {
                uint index = (boardIndex >> 2) & 3;
                index |= (boardIndex >> 5) & 4;
                return index;
            }
            else if (plxChip == 0x8748 || plxChip == 0x8747) {
                uint di = (boardIndex >> 1) & 3;
                return di | 4;
            }
            else {
                return 7;
            }
        }

        // reads visible PLX-mapped registers, given a portNumber and an offset
        uint plxRegisterRead (int portNumber, UInt32 offset) {
            // portNumber is an index into ports, not a hardware port number. An index past the
            // array gives all ones, which every caller takes as a failed read.
            if (portNumber >= ports.Length) return 0xffffffff;
            plx.plxStatus rc;
            plx.deviceObject device;
            rc = plx.PlxPci_DeviceOpen (ref ports[portNumber].deviceKey, out device);
            if (rc != plx.plxStatus.ApiSuccess) {
                return 0xffffffff;
            }
            // The hardware number picks the 4 KB block: index 2 holding hardware port 5, with
            // offset 0x78, reads 0x5078.
            UInt32 portOffset = offset + (UInt32)(ports[portNumber].portProperties.PortNumber * 0x1000);
            uint val = PlxPci_PlxMappedRegisterRead (ref device, portOffset, out rc);
            // The device is closed on the failure path too, so each call leaves nothing open.
            if (rc != plx.plxStatus.ApiSuccess) {
                plx.PlxPci_DeviceClose (ref device);
                return 0xffffffff;
            }
            // The close status is not checked; a value read successfully is returned anyway.
            rc = plx.PlxPci_DeviceClose (ref device);
            return val;
        }

        /// <summary>
        /// Uses the same addressing as plxRegisterRead. Returns the open status on failure,
        /// otherwise the write status; the close status is dropped.
        /// </summary>
        plx.plxStatus plxRegisterWrite (int portNumber, UInt32 offset, UInt32 value) {
            if (portNumber >= ports.Length) return plx.plxStatus.InvalidPortNumber;
            plx.plxStatus rc;
            plx.deviceObject device;
            rc = plx.PlxPci_DeviceOpen (ref ports[portNumber].deviceKey, out device);
            if (rc != plx.plxStatus.ApiSuccess) {
                return rc;
            }
            UInt32 portOffset = offset + (UInt32)(ports[portNumber].portProperties.PortNumber * 0x1000);
            rc = PlxPci_PlxMappedRegisterWrite (ref device, portOffset, value);
            plx.PlxPci_DeviceClose (ref device);
            return rc;
        }

        /// <summary>
        /// Changes one bit by reading the register and writing it back within a single open. For
        /// example, 0x10 with bit 5 set becomes 0x30, and 0x30 with bit 4 cleared becomes 0x20. A
        /// failed read writes nothing.
        /// </summary>
        plx.plxStatus plxRegisterWriteBit (int portNumber, UInt32 offset, int bitPosition, bool set) {
            if (portNumber >= ports.Length) return plx.plxStatus.InvalidPortNumber;
            plx.plxStatus rc;
            plx.deviceObject device;
            rc = plx.PlxPci_DeviceOpen (ref ports[portNumber].deviceKey, out device);
            if (rc != plx.plxStatus.ApiSuccess) {
                return rc;
            }
            UInt32 portOffset = offset + (UInt32)(ports[portNumber].portProperties.PortNumber * 0x1000);
            uint val = PlxPci_PlxMappedRegisterRead (ref device, portOffset, out rc);
            if (rc != plx.plxStatus.ApiSuccess) {
                plx.PlxPci_DeviceClose (ref device);
                return rc;
            }
            if (set)
                val |= (uint)(1 << bitPosition);
            else
                val &= (uint)(~(1 << bitPosition));
            rc = PlxPci_PlxMappedRegisterWrite (ref device, portOffset, val);
            plx.PlxPci_DeviceClose (ref device);
            return rc;
        }

        #endregion

        #region Board Management GPIO, Temperature register reads and control

        /// <summary>
        /// Stores the device key, type, bus numbers and properties in the next free slot and
        /// returns the new count. When the array is full, it returns portCount without storing
        /// anything.
        /// </summary>
        internal int addPort (plx.deviceObject device, plx.portProp portProp)
        {
            if (portCount >= ports.Length) {
                return portCount;
            }
            ports[portCount] = new port ();
            ports[portCount].deviceKey = device.Key;
            ports[portCount].portType = portProp.PortType;
            // Bus numbers come packed: primary in bits 0-7, secondary in bits 8-15 and subordinate
            // in bits 16-23.
            uint buses = plx.getBusNumber (device);
            ports[portCount].primaryBus = (byte)(buses);
            ports[portCount].secondaryBus = (byte)(buses >> 8);
            ports[portCount].subordinateBus = (byte)(buses >> 16);
            ports[portCount].portProperties = portProp;
            return portCount += 1;
        }

        /// <summary>
        /// Matches on the hardware port number, not the array index, and returns the first match or
        /// null.
        /// </summary>
        internal port getPort (int portNumber) {
            foreach (port port in ports) {
                if (port.portProperties.PortNumber == portNumber) {
                    return port;
                }
            }
            return null;
        }


        /// <summary>
        /// Refreshes the cached GPIO input and output values from port index 0. getPowerStatus,
        /// getRedundantPowerStatus, getFanStatus, getFanControl and setFanControl test these cached
        /// values, so call update first. A failed read caches 0xffffffff, which those methods
        /// report as unknown.
        /// </summary>
        internal void update () {
            gpioInput.value = plxRegisterRead (0, gpioInput.register);
            gpioOutput.value = plxRegisterRead (0, gpioOutput.register);
            if (plxChip == 0x8780 || plxChip == 0x8796) {
                uint tempSensor = plxRegisterRead (0, (uint)registers.temperatureSensor);
                // Takes bits 16 to 25: a reading of 0x01230000 gives 0x123.
                temperature = (ushort)((tempSensor >> 16) & 0x3ff);
            }
        }


        /// <summary>
        /// Chips outside the list, such as 0x8608, 0x8624 and 0x8648, get notImplemented. Otherwise
        /// the cached input's power-status bit decides: with bit 8 on 0x8680, a value of 0x100
        /// gives good and 0 gives fault.
        /// </summary>
        internal PowerStatus getPowerStatus ()
        {
            // available on these chips only
            if (plxChip != 0x8696 && plxChip != 0x8748 && plxChip != 0x8680 && plxChip != 0x8724 &&
                plxChip != 0x8780 && plxChip != 0x8747 && plxChip != 0x8796) {
                return PowerStatus.notImplemented;
            }

            // can't read the register; maybe not enough permission to do so?
            if (gpioInput.value == 0xffffffff) {
                return PowerStatus.unknown;
            }

            if (((gpioInput.value >> gpioInput.powerStatusBit) & 1) == 1) {
                return PowerStatus.good;
            }
            return PowerStatus.fault;
        }

        /// <summary>
        /// Has no chip check and relies on the bit positions alone, which keep their defaults of 5
        /// and 7 except on 0x8780 and 0x8796. A set present bit returns notImplemented before the
        /// status bit is looked at; with it clear, the status bit picks good or fault. For example,
        /// on 0x8780 outside the two listed adapter numbers, 0x20 has bit 6 clear and bit 5 set, so
        /// the result is good.
        /// </summary>
        internal PowerStatus getRedundantPowerStatus () {
            // can't read the register; maybe not enough permission to do so?
            if (gpioInput.value == 0xffffffff) {
                return PowerStatus.unknown;
            }

            if (((gpioInput.value >> gpioInput.redundantPowerPresentBit) & 1) == 1) {
                return PowerStatus.notImplemented;
            }
            if (((gpioInput.value >> gpioInput.redundantPowerStatusBit) & 1) == 1) {
                return PowerStatus.good;
            }
            return PowerStatus.fault;
        }

        /// <summary>
        /// Unlike getPowerStatus, the list includes 0x8648, while 0x8608 and 0x8624 get
        /// notImplemented. A set fan-status bit in the cached input means good; a clear one means
        /// fault.
        /// </summary>
        internal FanStatus getFanStatus ()
        {

            // available on these chips only
            if (plxChip != 0x8680 && plxChip != 0x8696
                && plxChip != 0x8648 && plxChip != 0x8724
                && plxChip != 0x8748 && plxChip != 0x8780
                && plxChip != 0x8747 && plxChip != 0x8796)
            {
                return FanStatus.notImplemented;
            }

            // can't read the register; maybe not enough permission to do so?
            if (gpioInput.value == 0xffffffff) {
                return FanStatus.unknown;
            }

		    if (((gpioInput.value >> gpioInput.fanStatusBit)&1) == 1)
            {
                return FanStatus.good;
            }
            return FanStatus.fault;
        }

        /// <summary>
        /// Reports from two registers: the direction register is read live, while the output value
        /// comes from update's cache. A clear direction bit gives auto. With it set, a 0 output bit
        /// gives full and a 1 gives auto, matching what setFanControl writes.
        /// </summary>
        internal FanControl getFanControl ()
        {
            if (gpioOutput.value == 0xffffffff)
            {
                return FanControl.unknown;
            }

            UInt32 direction = plxRegisterRead (0, gpioDirection.register);
            if (direction == 0xffffffff)
            {
                return FanControl.unknown;
            }
            UInt32 fanCtrl = (direction >> gpioDirection.fanControlGPIODirectionBit) & 1;
            if (fanCtrl == 0)
            {
                return FanControl.auto;
            }
            if (((gpioOutput.value >> gpioOutput.fanControlBit) & 1) == 0) {
                return FanControl.full;
            }
            return FanControl.auto;
        }

        /// <summary>
        /// Only auto and full are accepted. The direction bit is set before the output bit so that
        /// getFanControl sees the pin as driven; the output bit is written 1 for auto and 0 for
        /// full. The cached gpioOutput.value is not updated, so getFanControl shows the change only
        /// after the next update. Returns the requested mode on success and unknown if either write
        /// fails.
        /// </summary>
        internal FanControl setFanControl (FanControl fanControl) {
            if (fanControl != FanControl.auto && fanControl != FanControl.full) {
                return FanControl.notImplemented;
            }
            if (gpioOutput.value == 0xffffffff) {
                return FanControl.unknown;
            }
            if (!setGPIODirection (true)) {
                return FanControl.unknown;
            }
            plx.plxStatus rc = plxRegisterWriteBit (0, gpioOutput.register, gpioOutput.fanControlBit, fanControl == FanControl.auto);
            if (rc != plx.plxStatus.ApiSuccess) {
                return FanControl.unknown;
            }
            return fanControl;		
        }

        /// <summary>
        /// true sets the fan-control direction bit and false clears it. Any failure in the
        /// read-modify-write gives false.
        /// </summary>
        bool setGPIODirection (bool output)
        {
            plx.plxStatus ret = plxRegisterWriteBit (0, gpioDirection.register, gpioDirection.fanControlGPIODirectionBit, output);
            if (ret != plx.plxStatus.ApiSuccess) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the raw register from port index 0, or 0xffffffff on failure.
        /// </summary>
        internal UInt32 getSensors ()
        {
            UInt32 features = plxRegisterRead (0, (UInt32)registers.sensors);
            return features;
        }

        /// <summary>
        /// Only 0x8680 and 0x8696 are handled. The hardware port number is rounded down to a
        /// multiple of 4, so port 7 reads through port 4, and the port-configuration register is
        /// read at the index of the port carrying that number. No such port, or any other chip,
        /// gives 0xffffffff.
        /// </summary>
        internal UInt32 getPhyLayerControl (int portNumber)
        {
            UInt16 chipID = deviceKey.DeviceId;
            if (chipID == 0x8680 || chipID == 0x8696)
            {
                portNumber = (portNumber / 4) * 4;
                
                int i;
                for (i = 0; i < ports.Length; i++) {
                    if (ports[i].portProperties.PortNumber == portNumber) {
                        break;
                    }
                }
                if (i == ports.Length) {
                    return 0xffffffff;
                }
                uint val = plxRegisterRead (i, (UInt32)registers.portConfiguration);
                return val;		
            }
            return 0xffffffff;
        }

        /// <summary>
        /// Sets or clears bit 0 of the port-configuration value read live; for example, 0x10
        /// becomes 0x11 when on. The image entry is keyed by the caller's port number, not the
        /// rounded one used for the read. Returns false when the read gives all ones.
        /// </summary>
        internal bool setG1Compat (byte portNumber, bool on)
        {
            uint control = getPhyLayerControl (portNumber);
            if (control == 0xffffffff) {
                return false;
            }
            if (on) {
                control |= 1;
            }
            else {
                control &= 0xfffffffe;
            }
            // This changes only the cached image, at the port configuration register, and adds
            // the entry if it is missing. The board keeps its old value until eepromWrite runs and
            // the device reloads its configuration.
            rom.setValue (portNumber, (ushort)registers.portConfiguration, control);
            return true;
        }
        #endregion

        #region eeprom

        /// <summary>
        /// Reads the EEPROM one 16-bit word at a time. Word 0's low byte must be 0x5a, and word 1
        /// is the byte count of the register entries. The array is then regrown to count/2 + 2
        /// words, and the loop, which rechecks data.Length, runs to the new end. A count of 0x18
        /// gives 14 words: the two header words and four 3-word entries.
        /// </summary>
        internal plx.plxStatus eepromRead () {
            plx.plxStatus rc;
            plx.deviceObject device;
            rc = plx.PlxPci_DeviceOpen (ref deviceKey, out device);
            if (rc != plx.plxStatus.ApiSuccess) {
                return rc;
            }
            UInt16[] data = new UInt16[2];
            UInt16 value = 0xffff;
            for (uint i = 0; i < data.Length; i++) {
                rc = PlxPci_EepromReadByOffset_16 (ref device, i * 2, out value);
                if (rc != plx.plxStatus.ApiSuccess) {
                    break;
                }
                // A missing signature stops the loop with ApiInvalidData, so rom keeps its earlier
                // image.
                if (i == 0 && ((value & 0x00ff) != 0x5a)) {
                    rc = plx.plxStatus.ApiInvalidData;
                    break;
                }
                if (i == 1) {
                    data = new UInt16[(value/2) + 2];
                }
                data[i] = value;
                // Resizing at word 1 creates a fresh zeroed array, so word 0 must be written
                // again. Doing it on every pass keeps it set whatever the order.
                data[0] = 0x5a; // validity signature
            }
            // rom is replaced only after every word was read; any failure leaves the previous
            // image.
            if (rc == plx.plxStatus.ApiSuccess) {
                rom = new eeprom (data);
            }
            plx.PlxPci_DeviceClose (ref device);
            return rc;
        }
        
        /// <summary>
        /// Writes the image that getData rebuilds from the table, so entries added by setValue and
        /// a recomputed byte count are included. After the writes, it reads the EEPROM back, which
        /// replaces rom, and compares word by word; any difference yields ApiInvalidData. A failed
        /// write stops at the failing word and skips the check.
        /// </summary>
        internal plx.plxStatus eepromWrite () {
            plx.plxStatus rc;
            UInt16[] data = rom.getData ();
            plx.deviceObject device;
            rc = plx.PlxPci_DeviceOpen (ref deviceKey, out device);
            if (rc != plx.plxStatus.ApiSuccess) {
                return rc;
            }
            for (uint i = 0; i < data.Length; i++) {
                rc = PlxPci_EepromWriteByOffset_16 (ref device, i * 2, data[i]);
                if (rc != plx.plxStatus.ApiSuccess) {
                    break;
                }
            }
            plx.PlxPci_DeviceClose (ref device);
            if (rc == plx.plxStatus.ApiSuccess) {
                rc = eepromRead ();
                if (rc == plx.plxStatus.ApiSuccess) {
                    UInt16[] data2 = rom.getData ();
                    // Compares only over the shorter of the two lengths, so a read-back image of a
                    // different size is checked just on their common words.
                    for (int i =0, j=0; i < data.Length && j < data2.Length; i++, j++) {
                        if (data[i] != data2[j]) {
                            rc = plx.plxStatus.ApiInvalidData;
                        }
                    }
                }
            }
            return rc;
        }

        #endregion

        #region PLX-specific registers and methods 

        /// <summary>
        /// Keeps the low 7 bits.
        /// </summary>
        internal UInt32 getI2cConfiguration() {
            return plxRegisterRead (0, (UInt32)registers.i2cConfiguration) & 0x7f;
        }

        internal UInt32 getPortConfiguration ()
        {
            return plxRegisterRead (0, (UInt32)registers.portConfiguration);
        }

        /// <summary>
        /// Keeps the low 16 bits.
        /// </summary>
        internal UInt32 getIngressPortEnable ()
        {
            return plxRegisterRead (0, (uint)registers.ingressPortEnable) & 0xffff;
        }

        internal UInt32 getPhysicalLinkStatus ()
        {
            return plxRegisterRead (0, (UInt32)registers.pexLaneGood);
        }

        /// <summary>
        /// These per-port helpers take a port index, not a hardware number, and inherit
        /// plxRegisterRead's 0xffffffff on failure.
        /// </summary>
        internal UInt32 getLinkStatusAndControl(int portNumber)
        {
            return plxRegisterRead (portNumber, 
                    (UInt32)registers.linkStatusAndControl);
        }

        internal uint getDeviceStatusAndControl(int portNumber)
        {
            return plxRegisterRead (portNumber, (UInt32)registers.deviceStatusAndControl);
        }

        internal plx.plxStatus setDeviceStatusAndControl (int portNumber, uint value)
        {
            return plxRegisterWrite (portNumber, (UInt32)registers.deviceStatusAndControl, value);
        }

        internal UInt32 getRxErrorCount (int portNumber)
        {
            return plxRegisterRead (portNumber, (UInt32)registers.rxErrorCount);
        }

        /// <summary>
        /// The reset helpers write 0 to each counter and return the write status, which getErrors
        /// does not check.
        /// </summary>
        internal plx.plxStatus resetRxErrorCount (int portNumber)
        {
            return plxRegisterWrite (portNumber, (UInt32)registers.rxErrorCount, 0);
        }

        internal UInt32 getBadTLPCount (int portNumber)
        {
            return plxRegisterRead (portNumber, (UInt32)registers.badTLPCount);
        }

        internal plx.plxStatus resetBadTLPCount (int portNumber)
        {
            return plxRegisterWrite (portNumber, (UInt32)registers.badTLPCount, 0);
        }

        internal UInt32 getBadDLLPCount (int portNumber)
        {
            return plxRegisterRead (portNumber, (UInt32)registers.badDLLPCount);
        }

        internal plx.plxStatus resetBadDLLPCount (int portNumber)
        {
            return plxRegisterWrite (portNumber, (UInt32)registers.badDLLPCount, 0);
        }

        internal UInt32 getCorrectableErrorStatus (int portNumber)
        {
            return plxRegisterRead (portNumber, (UInt32)registers.correctableErrorStatus);
        }

        /// <summary>
        /// Writes 0xffff; getErrors issues this after reading the register on chips above 0x8700.
        /// </summary>
        internal plx.plxStatus resetCorrectableErrorStatus(int portNumber)
        {
            return plxRegisterWrite (portNumber, (UInt32)registers.correctableErrorStatus, 0xffff);
        }
        // link width is not negative if
        // port leads to a downstream device
        // in our switches this is always port 1
        internal int getLinkWidth ()
        {
            // A remote switch, one with an upstream switch, reads port index 0; a local one reads
            // index 1.
            int linkWidthPort = isRemote ? 0 : 1;
            UInt32 lc = getLinkStatusAndControl (linkWidthPort);
            if (lc == 0xffffffff) {
                return -1; //error
            }
            // The loop builds the mask 0x03F00000 for bits 20 to 25. For lc = 0x10810000, the
            // masked value 0x00800000 shifted right by 20 gives a width of 8.
            UInt32 mask = 0;
            for (int i = negotiatedLinkWidth.lo; i <= negotiatedLinkWidth.hi; i++) {
                mask |= (UInt32)(1 << i);
            }
            lc &= mask;
            lc >>= negotiatedLinkWidth.lo;
            return (int)lc;
        }

        /// <summary>
        /// Reads the adapter-number and revision registers from port index 0. Without bit 28, the
        /// revision register's byte 0 is the board revision and byte 1 the EEPROM revision. With
        /// bit 28, fields of the adapter number replace them, the revision register becomes the
        /// serial number, and the adapter number is cut to 20 bits plus 10485760. For example,
        /// 0x91209180 gives board revision 2 + 1 = 3, EEPROM revision 1 + 1 = 2, acsDisabled 1 and
        /// adapter number 0x9180 + 0xA00000 = 0xA09180.
        /// </summary>
        internal uint identifyAdapter()
        {
            adapterNumber = getAdapterNumber ();
            uint rev = getRevision ();
            boardRevision = (byte)rev;
            eepromRevision = (byte)(rev >> 8);
            serialNumber = 0xffffffff;
            if ((adapterNumber & 0x10000000) == 0x10000000) { // The Force adapter supports SN and RevInfo.
                boardRevision = (byte)(((adapterNumber >> 20) & 0xf) + 1);
                eepromRevision = (byte)(((adapterNumber >> 24) & 0xf) + 1);
                acsDisabled = (byte)(adapterNumber >> 31);
                adapterNumber &= 0x000fffff;
                adapterNumber += 10485760;
                serialNumber = rev;
            }
            return adapterNumber;
        }

        /// <summary>
        /// Always -1.
        /// </summary>
        internal int getFiberLaneCount() {
            return -1;
        }

#endregion

        #region convenience methods

        /// <summary>
        /// True when any downstream port has the given secondary bus; empty slots are skipped.
        /// </summary>
        internal bool hasDownstreamPort (int busNumber) {
            foreach (port port in ports) {
                if (port != null && port.portType == plx.portType.plxPortDownstream
                    && port.secondaryBus == busNumber) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null argument stores null but leaves isRemote as it was.
        /// </summary>
        internal void setUpstreamSwitch (plxSwitch sw) {
            upstreamSwitch = sw;
            if (upstreamSwitch != null) {
                isRemote = true;
            }
        }

        /// <summary>
        /// Cuts ports to the filled slots. The loops in getPort, getPhyLayerControl, getPerfStats
        /// and StopPerfStats dereference every element, so they depend on this call. Afterwards the
        /// array is full, so further addPort calls store nothing.
        /// </summary>
        internal void resizePorts () {
            Array.Resize (ref ports, portCount);
        }

        /// <summary>
        /// Lists the secondary bus of each downstream port with a trailing comma, such as
        /// downstreamBuses=4,5, and reports the array length, which before resizePorts is the slot
        /// total.
        /// </summary>
        public override string ToString () {
            string result = "";
            foreach (port p in ports) {
                if (p != null) {
                    if (p.portType == plx.portType.plxPortDownstream) {
                        result += p.secondaryBus.ToString () + ",";
                    }
                }
            }
            return deviceKey + " internalBus=" + internalBus
                + " #ports=" + ports.Length
                + " downstreamBuses=" + result;
        }
        #endregion

        #region PLX-specific registers and methods 
        /// <summary>
        /// Inclusive range of bit positions, high end first.
        /// </summary>
        internal struct bits
        {
            internal int hi, lo;
            internal bits(int hi, int lo) {
                this.hi = hi;
                this.lo = lo;
            }
        }
        #endregion

        #region performance statistics classes and methods
        /// <summary>
        /// Per-port state kept across calls. getErrors fills the error counts and reset,
        /// getPerfStats creates perfTimer on first use, and perfTimer.getStats writes the use
        /// figures and grows the byte totals.
        /// </summary>
        internal class port{
            internal plx.deviceKey deviceKey;
            internal plx.portType portType;
            internal byte primaryBus;
            internal byte secondaryBus;
            internal byte subordinateBus;
            internal plx.portProp portProperties;
            internal byte deviceCount;
            internal perfTimer perfTimer = null;
            internal UInt16 ingressUse;
            internal UInt16 egressUse;
            internal UInt32 correctableErrorCount;
            internal UInt32 nonFatalErrorCount;
            internal UInt32 fatalErrorCount;
            internal pciDevice[] pciDevices = new pciDevice[MAX_DEVICES];
            internal bool reset = false;
            internal uint errorCount = 0;
            internal UInt64 ingressTotalBytes = 0;
            internal UInt64 egressTotalBytes = 0;
            public override string ToString () {
                return "port " + portProperties.PortNumber;
            }
        }

        /// <summary>
        /// Passed by reference to the native performance calls, so sequential layout with 1-byte
        /// packing keeps the field order and sizes the native side reads. Fields must not be
        /// reordered or resized. ToString lists each instance field as name=value followed by a
        /// comma.
        /// </summary>
        [StructLayout (LayoutKind.Sequential, Pack = 1)]
        struct perfProp
        {
            UInt32 IsValidTag;                 // The structure must have a valid tag.  0 = invalid, 1 = valid
            Byte   Unknown;                    // Can be used prior to GetPortProperties call
            Byte   PortNumber;                 // Used in comparison won't work for Virtual (EXT) ports as they have port number 8 or 24, but will work for a non-ext 
            internal Byte   LinkWidth;         // Used to calculate utilization
            internal  Byte   LinkSpeed;         // As defined by PEX_LINK_SPEED
            Byte   Station;
            internal UInt32 IngressPostedHeader;           // Number of Ingress Posted Headers
            internal UInt32 IngressPostedDW;               // Number of Ingres Posted Double Words
            internal UInt32 IngressNonpostedDW;            // Number of Ingress Non-Posted Headers
            internal UInt32 IngressCplHeader;              // Number of Ingress Completion Headers
            internal UInt32 IngressCplDW;                  // Number of Ingress Completion Double Words
            internal UInt32 IngressDllp;                   // Number of Ingress DLLPs
            internal UInt32 IngressPhy;                    // Number of Ingress PHYs
            internal UInt32 EgressPostedHeader;            // Number of Egress Posted Headers
            internal UInt32 EgressPostedDW;                // Number of Egress Posted Double Words
            internal UInt32 EgressNonpostedDW;             // Number of Egress Non-Posted Headers
            internal UInt32 EgressCplHeader;               // Number of Egress Completion Headers
            internal UInt32 EgressCplDW;                   // Number of Egress Completion Double Words
            internal UInt32 EgressDllp;                    // Number of Egress DLLPs
            internal UInt32 EgressPhy;                     // Number of Egress PHYs
            UInt32 Prev_IngressPostedHeader;       // Stored internally, but not used for anything
            UInt32 Prev_IngressPostedDW;           // Stored internally, but not used for anything
            UInt32 Prev_IngressNonpostedDW;        // Stored internally, but not used for anything
            UInt32 Prev_IngressCplHeader;          // Stored internally, but not used for anything
            UInt32 Prev_IngressCplDW;              // Stored internally, but not used for anything
            UInt32 Prev_IngressDllp;               // Stored internally, but not used for anything
            UInt32 Prev_IngressPhy;                // Stored internally, but not used for anything
            UInt32 Prev_EgressPostedHeader;        // Stored internally, but not used for anything
            UInt32 Prev_EgressPostedDW;            // Stored internally, but not used for anything
            UInt32 Prev_EgressNonpostedDW;         // Stored internally, but not used for anything
            UInt32 Prev_EgressCplHeader;           // Stored internally, but not used for anything
            UInt32 Prev_EgressCplDW;               // Stored internally, but not used for anything
            UInt32 Prev_EgressDllp;                // Stored internally, but not used for anything
            UInt32 Prev_EgressPhy;                 // Stored internally, but not used for anything
            public override string ToString ()
            {
                System.Reflection.FieldInfo[] fields = (this.GetType()).GetFields(System.Reflection.BindingFlags.NonPublic |System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < fields.Length; i++)
                {
                    sb.Append(fields[i].Name);
                    sb.Append("=");
                    sb.Append(fields[i].GetValue(this));
                    sb.Append(", ");
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Windows layout of the statistics, packed sequentially with link utilization held as a
        /// double. getStats reads only the two byte totals.
        /// </summary>
        [StructLayout (LayoutKind.Sequential, Pack = 1)]
        struct perfStatsWindows {
            internal UInt64 IngressTotalBytes;        // Ingress Total bytes received
            double IngressTotalByteRate;       // Ingress Total byte rate per second
            UInt64 IngressCplAvgPerReadReq;        // Average Completion DW Per Read Request
            UInt64 IngressCplAvgBytesPerTlp;       // Average Completion bytes per TLP
            UInt64 IngressPayloadReadBytes;        // Ingress Read Payload Bytes
            UInt64 IngressPayloadReadBytesAvg;     // Ingress Read Average Payload Size
            UInt64 IngressPayloadWriteBytes;       // Ingress Write Payload Bytes
            UInt64 IngressPayloadWriteBytesAvg;    // Ingress Write Average Payload Size
            UInt64 IngressPayloadTotalBytes;       // Ingress Total Payload Bytes
            double IngressPayloadAvgPerTlp;        // Average payload bytes per TLP
            double IngressPayloadByteRate;     // Ingress Payload byte rate per second
            internal double IngressLinkUtilization;   // Windows Union to double, in place of 128-bit structure

            internal UInt64 EgressTotalBytes;        // Egress Total bytes transmitted
            double EgressTotalByteRate;        // Egress Total byte rate per second
            UInt64 EgressCplAvgPerReadReq;         // Average Completion DW Per Read Request
            UInt64 EgressCplAvgBytesPerTlp;        // Average Completion bytes per TLP
            UInt64 EgressPayloadReadBytes;     // Egress Read Payload Bytes
            UInt64 EgressPayloadReadBytesAvg;  // Egress Read Average Payload Size
            UInt64 EgressPayloadWriteBytes;        // Egress Write Payload Bytes
            UInt64 EgressPayloadWriteBytesAvg; // Egress Write Average Payload Size
            UInt64 EgressPayloadTotalBytes;        // Egress Total Payload Bytes
            double EgressPayloadAvgPerTlp;     // Average payload bytes per TLP
            double EgressPayloadByteRate;      // Egress Payload byte rate per second
            internal double EgressLinkUtilization;    // Windows, Dual-Link Utilization in place of 128 bit structure
            public override string ToString () {
                System.Reflection.FieldInfo[] fields = (this.GetType ()).GetFields (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                StringBuilder sb = new StringBuilder ();
                for (int i = 0; i < fields.Length; i++) {
                    sb.Append (fields[i].Name);
                    sb.Append ("=");
                    sb.Append (fields[i].GetValue (this));
                    sb.Append ('\n');
                }
                return sb.ToString ();
            }
        }

        /// <summary>
        /// Statistics layout used on Unix, with every field at an explicit offset. The gaps, such
        /// as bytes 8 to 15 and 104 to 111, stay unmapped, and each utilization value is split into
        /// two 64-bit fields at 112/120 and 240/248. getStats reads only the two byte totals.
        /// </summary>
        [StructLayout (LayoutKind.Explicit, Pack = 8)]
        struct perfStatsLinux {
            [FieldOffset (0)]
            internal UInt64 IngressTotalBytes;        // Ingress Total bytes received
            [FieldOffset (16)]
            double IngressTotalByteRate;       // Ingress Total byte rate per second
            [FieldOffset (32)]
            UInt64 IngressCplAvgPerReadReq;        // Average Completion DW Per Read Request
            [FieldOffset (40)]
            UInt64 IngressCplAvgBytesPerTlp;       // Average Completion bytes per TLP
            [FieldOffset (48)]
            UInt64 IngressPayloadReadBytes;        // Ingress Read Payload Bytes
            [FieldOffset (56)]
            UInt64 IngressPayloadReadBytesAvg;     // Ingress Read Average Payload Size
            [FieldOffset (64)]
            UInt64 IngressPayloadWriteBytes;       // Ingress Write Payload Bytes
            [FieldOffset (72)]
            UInt64 IngressPayloadWriteBytesAvg;    // Ingress Write Average Payload Size
            [FieldOffset (80)]
            UInt64 IngressPayloadTotalBytes;       // Ingress Total Payload Bytes
            [FieldOffset (88)]
            double IngressPayloadAvgPerTlp;        // Average payload bytes per TLP
            [FieldOffset (96)]
            double IngressPayloadByteRate;     // Ingress Payload byte rate per second
            [FieldOffset (112)]
            internal UInt64 IngressLinkUtilization1;      // Upper 64 bits of ingress link utilization (unsigned)
            [FieldOffset (120)]
            internal Int64 IngressLinkUtilization2;       // Lower 64 bits of ingress link utilization (signed)

            [FieldOffset (128)]
            internal UInt64 EgressTotalBytes;        // Egress Total bytes transmitted
            [FieldOffset (144)]
            double EgressTotalByteRate;        // Egress Total byte rate per second
            [FieldOffset (160)]
            UInt64 EgressCplAvgPerReadReq;         // Average Completion DW Per Read Request
            [FieldOffset (168)]
            UInt64 EgressCplAvgBytesPerTlp;        // Average Completion bytes per TLP
            [FieldOffset (176)]
            UInt64 EgressPayloadReadBytes;     // Egress Read Payload Bytes
            [FieldOffset (184)]
            UInt64 EgressPayloadReadBytesAvg;  // Egress Read Average Payload Size
            [FieldOffset (192)]
            UInt64 EgressPayloadWriteBytes;        // Egress Write Payload Bytes
            [FieldOffset (200)]
            UInt64 EgressPayloadWriteBytesAvg; // Egress Write Average Payload Size
            [FieldOffset (208)]
            UInt64 EgressPayloadTotalBytes;        // Egress Total Payload Bytes
            [FieldOffset (216)]
            double EgressPayloadAvgPerTlp;     // Average payload bytes per TLP
            [FieldOffset (224)]
            double EgressPayloadByteRate;      // Egress Payload byte rate per second
            [FieldOffset (240)]
            internal UInt64 EgressLinkUtilization1;       // Upper 64 bits of egress link utilization (unsigned)
            [FieldOffset (248)]
            internal Int64 EgressLinkUtilization2;        // Lower 64 bits of the egress link utilization (signed)

            public override string ToString () {
                System.Reflection.FieldInfo[] fields = (this.GetType ()).GetFields (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                StringBuilder sb = new StringBuilder ();
                for (int i = 0; i < fields.Length; i++) {
                    sb.Append (fields[i].Name);
                    sb.Append ("=");
                    sb.Append (fields[i].GetValue (this));
                    sb.Append ('\n');
                }
                return sb.ToString ();
            }
        }

        /// <summary>
        /// Offset within port 0's block, plus the last value update read from it.
        /// </summary>
        internal class gpioRegister {
            internal uint register;
            internal uint value;
        }

        internal class gpioOutputRegister : gpioRegister {
            internal int fanControlBit;
        }

        /// <summary>
        /// Derives from the output class, so it also carries fanControlBit. The redundant-power
        /// defaults of 5 and 7 hold on every chip whose getGPIORegisters branch leaves them alone.
        /// </summary>
        internal class gpioInputRegister : gpioOutputRegister
        {
            internal int fanStatusBit;
            internal int powerStatusBit;
            internal int redundantPowerStatusBit = 5;
            internal int redundantPowerPresentBit = 7;
        }

        internal class gpioDirectionRegister : gpioRegister
        {
            internal int fanControlGPIODirectionBit;
        }

        /// <summary>
        /// Keeps one device handle open per port from construction until stop. The constructor
        /// initializes the counter properties, starts the monitor, resets the counters and only
        /// then starts the stopwatch. If any step fails, it returns early and the stopwatch stays
        /// stopped, which getStats reports as zero use.
        /// </summary>
        internal class perfTimer {
            private port port;
            internal plx.deviceObject device = new plx.deviceObject ();
            private plx.plxStatus rc = plx.plxStatus.ApiSuccess;
            private Stopwatch stopwatch = new Stopwatch();
            private perfProp perf = new perfProp();

            internal perfTimer(port port)
            {
                this.port = port;
                rc = plx.PlxPci_DeviceOpen (ref port.deviceKey, out device);
                if (rc != plx.plxStatus.ApiSuccess) {
                    return;
                }
                rc = PlxPci_PerformanceInitializeProperties (ref device, ref perf);
                if (rc != plx.plxStatus.ApiSuccess) {
                    return;
                }
                rc = PlxPci_PerformanceMonitorControl (ref device, PERF_CMD.PERF_CMD_START);
                if (rc != plx.plxStatus.ApiSuccess) {
                    return;
                }
                rc = PlxPci_PerformanceResetCounters (ref device, ref perf, 1);
                if (rc != plx.plxStatus.ApiSuccess) {
                    return;
                }
                stopwatch.Start ();
            }

            /// <summary>
            /// Reads the counters, stops the stopwatch, refreshes link speed and width in the
            /// port's properties and turns the counters into byte totals with the platform's
            /// statistics overload; on any platform other than Win32NT or Unix the totals stay 0.
            /// Use is bits per second divided by lane rate times width, with the rate pre-divided
            /// by 10000 so the result is in hundredths of a percent. Speed 1, width 4 and
            /// 1,000,000,000 ingress bytes in 1000 ms give 8,000,000,000 / 800,000 = 10000, that is
            /// 100.00.
            /// </summary>
            internal void getStats () {
                rc = PlxPci_PerformanceGetCounters (ref device, ref perf, 1);
                stopwatch.Stop ();
                UInt32 elapsedMilliseconds = (UInt32)stopwatch.ElapsedMilliseconds;
                plx.portProp portProperties = new plx.portProp ();
                rc = plx.PlxPci_GetPortProperties (ref device, out portProperties);
                port.portProperties.LinkSpeed = portProperties.LinkSpeed;
                port.portProperties.LinkWidth = portProperties.LinkWidth;
                
                UInt64 ingTotalBytes = 0;
                UInt64 egrTotalBytes = 0;

                if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                    perfStatsWindows stats = new perfStatsWindows ();
                    rc = PlxPci_PerformanceCalcStatistics (ref perf, ref stats, elapsedMilliseconds);
                    ingTotalBytes = stats.IngressTotalBytes;
                    egrTotalBytes = stats.EgressTotalBytes;
                }

                if (Environment.OSVersion.Platform == PlatformID.Unix) {
                    perfStatsLinux stats = new perfStatsLinux ();
                    rc = PlxPci_PerformanceCalcStatistics (ref perf, ref stats, elapsedMilliseconds);
                    ingTotalBytes = stats.IngressTotalBytes;
                    egrTotalBytes = stats.EgressTotalBytes;
                }

                // A width of 0 means the link is down, and use is reported as 0 without dividing; so
                // is a pass with no measured interval (the timer never started, or under 1 ms).
                if (portProperties.LinkWidth == 0 || elapsedMilliseconds == 0) {
                    port.ingressUse = 0;
                    port.egressUse = 0;
                }
                else {
                    UInt64 bitRate = 0;
                    if (portProperties.LinkSpeed == 1) {
                        bitRate = 2000000000 / 10000;
                    }
                    else if (portProperties.LinkSpeed == 2) {
                        bitRate = 4000000000 / 10000;
                    }
                    else if (portProperties.LinkSpeed == 3) {
                        bitRate = 8000000000 / 10000;
                    }
                    UInt64 rateCalc = bitRate * portProperties.LinkWidth;
                    UInt64 utilCalc = (ingTotalBytes * 8 * 1000) / elapsedMilliseconds;
                    port.ingressUse = (UInt16)(utilCalc / rateCalc);
                    utilCalc = (egrTotalBytes * 8 * 1000) / elapsedMilliseconds;
                    port.egressUse = (UInt16)(utilCalc / rateCalc);
                }

                // The byte totals accumulate over calls, while ingressUse and egressUse describe
                // only the last interval.
                port.ingressTotalBytes += ingTotalBytes;
                port.egressTotalBytes += egrTotalBytes;

                // Restarting here makes the next interval start where this one ended.
                stopwatch.Reset ();
                stopwatch.Start ();
            }

            double getLinkUtilization(UInt64 fraction, Int64 exponent) {
                exponent -= 0x3fff;
                double sig = fraction / 9223372036854775808.0;
                double value = Math.Pow (2, exponent);
                value = value * sig;
                return value;
            }

            /// <summary>
            /// Stops the monitor and closes the handle; the return values are not checked.
            /// </summary>
            internal void stop () {
                PlxPci_PerformanceMonitorControl (ref device, PERF_CMD.PERF_CMD_STOP);
                plx.PlxPci_DeviceClose (ref device);
            }
        }

        /// <summary>
        /// Holds an EEPROM image as a table of register entries. The image is two header words, the
        /// 0x5a signature and the byte count of the entries, followed by 3-word entries. In each
        /// entry, bits 10 to 15 of the first word are a port code and bits 0 to 9 the register
        /// offset divided by 4; the next two words are the value's low and high halves. The
        /// constructor parses words into the table, getData rebuilds words from it, and getValue,
        /// setValue and preserve work on the table only.
        /// </summary>
        internal class eeprom {

            private struct regConfig
            {
                internal int index;
                internal byte port;
                internal ushort address;
                internal uint value;
            }

            private regConfig[] table;

            private ushort[] data;

            internal eeprom (ushort[] data) {
                this.data = data;
                // Each entry is 6 bytes, so the count divided by 6 gives the rows. The loop also
                // stops at the end of the array, leaving any rows past it as default entries.
                int entries = data[1];
                int rows = entries / 6;
                table = new regConfig[rows];
                for (int j = 0, i = 2; i < data.Length && j < table.Length; i += 3, j++) {
                    regConfig reg = new regConfig ();
                    // The top 6 bits are a port code, mapped to a compact number from 0 to 0x17.
                    // The tests run from the most specific pattern down, because 0x28 also matches
                    // the 0x20 and 0x08 tests and 0x18 matches 0x10 and 0x08. For example, word
                    // 0xA07E has code 0x28, so port 0x14, and offset 0x07E times 4 = 0x1F8.
                    int port = data[i] >> 10;
                    reg.index = j;

                    if ((port & 0x28) == 0x28) { //pu0e*
                       port = 0x14 + (port & 0x03);
                    }
                    else if ((port & 0x20) == 0x20) { //pu1e*
                       port = 0x10 + (port & 0x03);
                    }
                    else if ((port & 0x18) == 0x18) { // d*e*
                       port = 0x0c + (port & 0x03);
                    }
                    else if ((port & 0x10) == 0x10) { // pu1
                       port = 0x08 + (port & 0x03);
                    }
                    else if ((port & 0x08) == 0x08) { // pu0, d*
                       port = 0x04 + (port & 0x03);
                    }
                    else {
                       port = port & 0x3; // d*, pu*
                    }
                    reg.port = (byte)port;
                    ushort addr = (ushort)(data[i] & 0x3ff);
                    // Offsets are stored in bytes, matching the registers enum: 0x224 appears in
                    // the word as 0x89.
                    addr <<= 2;
                    reg.address = addr;
                    // The high half comes after the low half. For example, words 0x7870 and 0x00A0
                    // give 0x00A07870.
                    uint value = ((uint)data[i + 2] << 16) | data[i + 1];
                    reg.value = value;
                    table[j] = reg;
                }
            }

            /// <summary>
            /// Builds a fresh array, so the header and entries always reflect the current table,
            /// including appended entries. Port numbers go back to codes by the inverse mapping:
            /// port 0x14 becomes code 0x28, which sits in the word as 0xA000.
            /// </summary>
            internal ushort[] getData ()
            {
                ushort[] data = new ushort[table.Length * 3 + 2];
                data[0] = 0x5a;
                data[1] = (ushort)(table.Length * 6);
                for (int i = 2, j = 0; i < data.Length; i += 3, j++) {
                    regConfig reg = table[j];
                    int port = reg.port;
                    if (port >= 0x14 && port <= 0x17) { // pu0e*
                        port = 0x28 | (port-0x14);
                    }
                    else if (port >= 0x10 && port <= 0x13) { // pu1e*
                        port = 0x20 | (port-0x10);
                    }
                    else if (port >= 0xc && port <= 0xf) { // d*e*
                        port = 0x18 | (port-0xC);
                    }
                    else if (port >= 0x8 && port <= 0xc) { // pu1
                        port = (0x10 |(port-0x8));
                    }
                    else if (port >= 0x4 && port <= 0x7) { // pu0, d*
                        port = 8 | (port-4);
                    }
                    data[i] = (ushort)(port << 10);
                    ushort addr = (ushort)(reg.address >> 2);
                    data[i] |= addr;
                    data[i + 1] = (ushort)reg.value;
                    // This is the inverse of the constructor's join.
                    data[i + 2] = (ushort)(reg.value >> 16);
                }
                return data;
            }

            /// <summary>
            /// Scans the whole table, so with duplicate entries the last one wins; returns
            /// 0xffffffff when nothing matches.
            /// </summary>
            internal uint getValue (int port, uint address) {
                uint result = 0xffffffff;
                foreach (regConfig reg in table) {
                    if (reg.port == port && reg.address == address) {
                        result = reg.value;
                    }
                }
                return result;
            }

            /// <summary>
            /// Updates the first matching entry in place, or appends a new one whose index is its
            /// position. Only the table changes; the words reach the hardware through getData and
            /// eepromWrite.
            /// </summary>
            internal void setValue (byte port, ushort address, uint value) {
                for (int i = 0; i < table.Length; i++) {
                    if (table[i].port == port && table[i].address == address) {
                        table[i].value = value;
                        return;
                    }
                }
                Array.Resize<regConfig> (ref table, table.Length + 1);
                table [table.Length - 1].index = table.Length - 1;
                table [table.Length - 1].port = port;
                table [table.Length - 1].address = address;
                table [table.Length - 1].value = value;
            }

            /// <summary>
            /// Collects the EEPROM revision of each predefined image for the adapter whose board
            /// revision equals bRev, up to 256. Returns null when the adapter has no images or none
            /// fits.
            /// </summary>
            internal byte[] getUpdates (uint adapterNumber, byte bRev)
            {
                byte[] result = new byte[256];
                int i = 0;
                ushort[][] eepromsForAdapter = getEeproms(adapterNumber);
                if (eepromsForAdapter.Length == 0) return null;
                foreach (ushort[] data in eepromsForAdapter) {
                    byte bRevInternal = getBoardRev (data);
                    byte eRevInternal = getEepromRev (data);
                    if (bRevInternal == bRev) {
                        result[i++] = eRevInternal;
                    }
                }
                if (i == 0) {
                    return null;
                }
                Array.Resize<byte> (ref result, i);
                return result;
            }

            /// <summary>
            /// Finds images by reflection over the class's static non-public fields, parsing each
            /// name up to the first underscore as a hex adapter number: A07870_3 belongs to
            /// 0xA07870. Any such field added to this class must follow that naming, or uint.Parse
            /// throws. At most 256 matches fit.
            /// </summary>
            static ushort[][] getEeproms (uint adapterNumber) {
                System.Reflection.FieldInfo[] fields = typeof (eeprom).GetFields
                    (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                int i = 0;
                ushort[][] matches = new ushort[256][];
                foreach (System.Reflection.FieldInfo field in fields) {
                    string name = field.Name;
                    string revisionHex = name.Split ('_')[0];
                    uint adapterInt = uint.Parse (revisionHex, System.Globalization.NumberStyles.HexNumber);
                    if (adapterNumber == adapterInt) {
                        matches[i++] = (ushort[])field.GetValue (null);
                    }
                }
                Array.Resize<ushort[]> (ref matches, i);
                return matches;
            }

            /// <summary>
            /// Returns the first image for the adapter whose EEPROM revision equals rev, or null.
            /// </summary>
            static internal ushort[] getEeprom (uint adapterNumber, byte rev) {
                ushort[][] matches = getEeproms (adapterNumber);
                foreach (ushort[] match in matches) {
                    byte erev = getEepromRev (match);
                    if (erev == rev) {
                        return match;
                    }
                }
                return null;
            }

            /// <summary>
            /// Reads word 4, the high half of the first entry's value, and word 6, the low half of
            /// the second's. With bit 12 of word 4 set, the board revision is bits 4 to 7 plus one;
            /// otherwise it is the low byte of word 6. getEepromRev uses bits 8 to 11 plus one,
            /// otherwise the high byte. Word 4 of 0x1230 gives board revision 4 and EEPROM revision
            /// 3. These are bits 28, 20 to 23 and 24 to 27 of that value, the positions
            /// identifyAdapter reads in the adapter number.
            /// </summary>
            static internal byte getBoardRev (ushort[] data) {
                byte boardRev = 0xff;
                if ((data[4] & 0x1000) == 0x1000) { // is a Force board
                    boardRev = (byte)(((data[4] >> 4) & 0xf) + 1);
                } else {
                    boardRev = (byte)(data[6]);
                }
                return boardRev;
            }

            static internal byte getEepromRev (ushort[] data) {
                byte eepromRev = 0xff;
                if ((data[4] & 0x1000) == 0x1000) { // is a Force board
                    eepromRev = (byte)(((data[4] >> 8) & 0xf) + 1);
                } else {
                    eepromRev = (byte)(data[6] >> 8);
                }
                return eepromRev;
            }

            /// <summary>
            /// Carries the running board's identity into a new image. If the image's port-0
            /// adapter-number entry has bit 28 set, bits 20 to 23 get boardRev - 1 and the revision
            /// entry is replaced by the serial number; otherwise the revision entry's low byte
            /// becomes boardRev. For example, 0x10500000 with boardRev 3 becomes 0x10200000. An
            /// image without an adapter-number entry yields 0xffffffff, whose bit 28 is set, so the
            /// first branch runs and appends both entries.
            /// </summary>
            internal void preserve (byte boardRev, uint serialNumber) {
                uint forceConfig = getValue (0, (uint)registers.adapterNumber);
                uint revConfig = getValue (0, (uint)registers.revision);
                if ((forceConfig & 0x10000000) == 0x10000000) { // is a Force board
                    forceConfig &= 0xff0fffff;
                    forceConfig |= ((uint)(boardRev - 1) << 20);
                    setValue (0, (ushort)registers.adapterNumber, forceConfig);
                    setValue (0, (ushort)registers.revision, serialNumber);
                } else {
                    revConfig &= 0xffffff00;
                    revConfig |= (uint)boardRev;
                    setValue (0, (ushort)registers.revision, revConfig);
                }
            }

            #region predefined values
            /// <summary>
            /// getEeproms finds these arrays by name, so each name must start with the hex adapter
            /// number followed by an underscore. They are handed to the eeprom constructor as they
            /// are; preserve and setValue change only the parsed table, never these arrays.
            /// </summary>
            static internal readonly ushort[] A07870_1 = {
                0x5A, 0x12, 0x41, 0x7870, 0xA0, 0x42, 0x1, 
                0x0, 0xA5, 0x77, 0x0};

            static internal readonly ushort[] A07870_A_5 = {
                0x5A, 0x3C, 0x41, 0x7870, 0xA0, 0x42, 0x501, 
                0x0, 0xA5, 0x77, 0x0, 0x7E, 0x3E, 0x1, 
                0x2E6, 0x9393, 0x9393, 0x2E7, 0x9393, 0x9393, 0x2E8, 0x9393, 
                0x9393, 0x2EA, 0x8484, 0x8484, 0x2EB, 0x8484, 0x8484, 0x2EC, 
                0x8484, 0x8484};

            static internal readonly ushort[] A07870_2 = {
                0x5A, 0x12, 0x41, 0x7870, 0xA0, 0x42, 0x202, 
                0x0, 0xA5, 0x77, 0x0};

            static internal readonly ushort[] A07870_3 = {
                0x5A, 0x18, 0x41, 0x7870, 0xA0, 0x42, 0x302, 
                0x0, 0xA5, 0x77, 0x0, 0x7E, 0x0, 0x1};

            static internal readonly ushort[] A07870_4 = {
                0x5A, 0x3C, 0x41, 0x7870, 0xA0, 0x42, 0x402, 
                0x0, 0xA5, 0x77, 0x0, 0x7E, 0x0, 0x1, 
                0x2E6, 0x9393, 0x9393, 0x2E7, 0x9393, 0x9393, 0x2E8, 0x9393, 
                0x9393, 0x2EA, 0x8484, 0x8484, 0x2EB, 0x8484, 0x8484, 0x2EC, 
                0x8484, 0x8484};

            static internal readonly ushort[] A07870_5 = {
                0x5A, 0x3C, 0x41, 0x7870, 0xA0, 0x42, 0x502, 
                0x0, 0xA5, 0x77, 0x0, 0x7E, 0x3E, 0x1, 
                0x2E6, 0x9393, 0x9393, 0x2E7, 0x9393, 0x9393, 0x2E8, 0x9393, 
                0x9393, 0x2EA, 0x8484, 0x8484, 0x2EB, 0x8484, 0x8484, 0x2EC, 
                0x8484, 0x8484};

            static internal readonly ushort[] A07880_1 = {
                0x5A, 0x12, 0x41, 0x7880, 0xA0, 0x42, 0x1, 
                0x0, 0xA5, 0x77, 0x0};

            static internal readonly ushort[] A07880_2 = {
                0x5A, 0x18, 0x41, 0x7880, 0xA0, 0x42, 0x201, 0x0, 
                0xA5, 0x77, 0x0, 0x8F, 0x9C80, 0x84};

            static internal readonly ushort[] A07880_3 = {
                0x5A, 0x18, 0x41, 0x7880, 0xA0, 0x42, 0x302, 0x0, 
                0xA5, 0x77, 0x0, 0x8F, 0x9C80, 0x84};

            static internal readonly ushort[] A07880_4 = {
                0x5A, 0x18, 0x41, 0x7880, 0xA0, 0x42, 0x403, 
                0x0, 0xA5, 0x77, 0x0, 0x8F, 0x9C80, 0x84};

            static internal readonly ushort[] A07880_5 = {
                0x5A, 0x1E, 0x41, 0x7880, 0xA0, 0x42, 0x503, 
                0x0, 0xA5, 0x77, 0x0, 0x8F, 0x9C80, 0x84, 
                0x47E, 0x0, 0x1};

            static internal readonly ushort[] A07880_6 = {
                0x5A, 0x2A, 0x41, 0x7880, 0xA0, 0x42, 0x603, 
                0x0, 0xA5, 0x77, 0x0, 0x8F, 0x9C80, 0x84, 
                0x47E, 0x0, 0x1, 0x2E8, 0x9393, 0x9393, 0x2EC, 0x8484, 0x8484};

            static internal readonly ushort[] A07880_7 = {
                0x5A, 0x2A, 0x41, 0x7880, 0xA0, 0x42, 0x704, 
                0x0, 0xA5, 0x77, 0x0, 0x8F, 0x9C80, 0x84, 
                0x47E, 0x3E, 0x1, 0x2E8, 0x9393, 0x9393, 0x2EC, 0x8484, 0x8484};

            static internal readonly ushort[] A07880_A = {
                0x5A, 0x30, 0x41, 0x7880, 0xA0, 0x42, 0xA04, 
                0x0, 0xA5, 0x77, 0x0, 0x8F, 0x9C80, 0x84, 
                0x47E, 0x3E, 0x1, 0x2E8, 0x9393, 0x9393, 0x2EC, 0x8484, 
                0x8484, 0x26, 0x1, 0x0};

            static internal readonly ushort[] A09091_1 = {
                0x5A, 0x5A, 0x41, 0x9091, 0x1000, 0x42, 0x0, 
                0x1019, 0x22F5, 0xFC0, 0x80FC, 0x22FF, 0x8400, 0x8A, 
                0x22FF, 0x8400, 0xAA, 0x22FF, 0x8400, 0xCA, 0x22FF, 0x8400, 
                0xEA, 0x22FF, 0xB5F7, 0x8A, 0x22FF, 0xB402, 0x8A, 0x22FF, 
                0xB5F7, 0xAA, 0x22FF, 0xB402, 0xAA, 0x22FF, 0xB5F7, 0xCA, 
                0x22FF, 0xB402, 0xCA, 0x22FF, 0xB5F7, 0xEA, 0x22FF, 0xB402, 0xEA};

            static internal readonly ushort[] A09091_2 = {
                0x5A, 0x8A, 0x41, 0x9091, 0x1100, 0x42, 0x0, 
                0x1019, 0x22F5, 0xFC0, 0x80FC, 0x2F6, 0x0, 0xCE01, 
                0x22F6, 0x0, 0xCE01, 0x22FF, 0xA340, 0x8A, 0x22FF, 0xA340, 
                0xAA, 0x22FF, 0xA340, 0xCA, 0x22FF, 0xA340, 0xEA, 0x22FF, 
                0xED60, 0x8A, 0x22FF, 0xED60, 0xAA, 0x22FF, 0xED60, 0xCA, 
                0x22FF, 0xED60, 0xEA, 0x22FF, 0xEE60, 0x8A, 0x22FF, 0xEE60, 
                0xAA, 0x22FF, 0xEE60, 0xCA, 0x22FF, 0xEE60, 0xEA, 0x22FF, 
                0xEB03, 0x8A, 0x22FF, 0xEB03, 0xAA, 0x22FF, 0xEB03, 0xCA, 
                0x22FF, 0xEB03, 0xEA, 0x3F2, 0xF1C1, 0x0, 0x23F2, 0xF1C1, 0x0};

            static internal readonly ushort[] A09091_3 = {
                0x5A, 0x90, 0x41, 0x9091, 0x1200, 0x42, 0x0, 
                0x1019, 0x22F5, 0xFC0, 0x80FC, 0x2F6, 0x0, 0xCE01, 
                0x22F6, 0x0, 0xCE01, 0x22FF, 0xA340, 0x8A, 0x22FF, 0xA340, 
                0xAA, 0x22FF, 0xA340, 0xCA, 0x22FF, 0xA340, 0xEA, 0x22FF, 
                0xED60, 0x8A, 0x22FF, 0xED60, 0xAA, 0x22FF, 0xED60, 0xCA, 
                0x22FF, 0xED60, 0xEA, 0x22FF, 0xEE60, 0x8A, 0x22FF, 0xEE60, 
                0xAA, 0x22FF, 0xEE60, 0xCA, 0x22FF, 0xEE60, 0xEA, 0x22FF, 
                0xEB03, 0x8A, 0x22FF, 0xEB03, 0xAA, 0x22FF, 0xEB03, 0xCA, 
                0x22FF, 0xEB03, 0xEA, 0x3F2, 0xF1C1, 0x0, 0x23F2, 0xF1C1, 
                0x0, 0x1D, 0x6C02, 0x41};

            static internal readonly ushort[] A09092_1 = {
                0x5A, 0x8A, 0x41, 0x9092, 0x1000, 0x42, 0x0, 
                0x1019, 0x22F5, 0xFC0, 0x80FC, 0x2F6, 0x0, 0xCE01, 
                0x22F6, 0x0, 0xCE01, 0x22FF, 0xA340, 0x8A, 0x22FF, 0xA340, 
                0xAA, 0x22FF, 0xA340, 0xCA, 0x22FF, 0xA340, 0xEA, 0x22FF, 
                0xED60, 0x8A, 0x22FF, 0xED60, 0xAA, 0x22FF, 0xED60, 0xCA, 
                0x22FF, 0xED60, 0xEA, 0x22FF, 0xEE60, 0x8A, 0x22FF, 0xEE60, 
                0xAA, 0x22FF, 0xEE60, 0xCA, 0x22FF, 0xEE60, 0xEA, 0x22FF, 
                0xEB03, 0x8A, 0x22FF, 0xEB03, 0xAA, 0x22FF, 0xEB03, 0xCA, 
                0x22FF, 0xEB03, 0xEA, 0x3F2, 0xF1C1, 0x0, 0x23F2, 0xF1C1, 0x0};

            static internal readonly ushort[] A09092_2 = {
                0x5A, 0x90, 0x41, 0x9092, 0x1100, 0x42, 0x0, 
                0x1019, 0x22F5, 0xFC0, 0x80FC, 0x2F6, 0x0, 0xCE01, 
                0x22F6, 0x0, 0xCE01, 0x22FF, 0xA340, 0x8A, 0x22FF, 0xA340, 
                0xAA, 0x22FF, 0xA340, 0xCA, 0x22FF, 0xA340, 0xEA, 0x22FF, 
                0xED60, 0x8A, 0x22FF, 0xED60, 0xAA, 0x22FF, 0xED60, 0xCA, 
                0x22FF, 0xED60, 0xEA, 0x22FF, 0xEE60, 0x8A, 0x22FF, 0xEE60, 
                0xAA, 0x22FF, 0xEE60, 0xCA, 0x22FF, 0xEE60, 0xEA, 0x22FF, 
                0xEB03, 0x8A, 0x22FF, 0xEB03, 0xAA, 0x22FF, 0xEB03, 0xCA, 
                0x22FF, 0xEB03, 0xEA, 0x3F2, 0xF1C1, 0x0, 0x23F2, 0xF1C1, 
                0x0, 0x1D, 0x6C02, 0x41};

            static internal readonly ushort[] A09150_1 = {
                0x5A, 0x6C, 0x41, 0x9150, 0x1000, 0x42, 0x0, 
                0x1019, 0xA5, 0x77, 0x0, 0x180, 0x5005, 0x580, 
                0x189, 0x80, 0x0, 0x2F5, 0xFC0, 0x80FC, 0x2FF, 0x8400, 0x8A, 
                0x2FF, 0x8400, 0xAA, 0x2FF, 0x8400, 0xCA, 0x2FF, 0x8400, 
                0xEA, 0x2FF, 0xB5F7, 0x8A, 0x2FF, 0xB402, 0x8A, 0x2FF, 
                0xB5F7, 0xAA, 0x2FF, 0xB402, 0xAA, 0x2FF, 0xB5F7, 0xCA, 
                0x2FF, 0xB402, 0xCA, 0x2FF, 0xB5F7, 0xEA, 0x2FF, 0xB402, 0xEA};

            static internal readonly ushort[] A09150_2 = {
                0x5A, 0xA8, 0x41, 0x9150, 0x1100, 0x42, 0x0, 
                0x1019, 0xA5, 0x77, 0x0, 0x180, 0x5005, 0x580, 
                0x189, 0x80, 0x0, 0x2F5, 0xFC0, 0x80FC, 0x2F6, 0x0, 0xCE01, 
                0x22F6, 0x0, 0xCE01, 0x42F6, 0x0, 0xCE01, 0x2FF, 0xA340, 0x8A, 
                0x2FF, 0xA340, 0xAA, 0x2FF, 0xA340, 0xCA, 0x2FF, 0xA340, 
                0xEA, 0x2FF, 0xED60, 0x8A, 0x2FF, 0xED60, 0xAA, 0x2FF, 
                0xED60, 0xCA, 0x2FF, 0xED60, 0xEA, 0x2FF, 0xEE60, 0x8A, 
                0x2FF, 0xEE60, 0xAA, 0x2FF, 0xEE60, 0xCA, 0x2FF, 0xEE60, 
                0xEA, 0x2FF, 0xEB03, 0x8A, 0x2FF, 0xEB03, 0xAA, 0x2FF, 
                0xEB03, 0xCA, 0x2FF, 0xEB03, 0xEA, 0x3F2, 0xF1C1, 0x0, 
                0x23F2, 0xF1C1, 0x0, 0x43F2, 0xF1C1, 0x0};

            static internal readonly ushort[] A09101_1 = {
                0x5A, 0x66, 0x41, 0x9101, 0x1000, 0x42, 0x0, 
                0x1019, 0xA5, 0x77, 0x0, 0x2EB, 0x80, 0x0, 
                0x2F5, 0xFC0, 0x80FC, 0x2FF, 0x8400, 0x8A, 0x2FF, 0x8400, 
                0xAA, 0x2FF, 0x8400, 0xCA, 0x2FF, 0x8400, 0xEA, 0x2FF, 
                0xB5F7, 0x8A, 0x2FF, 0xB402, 0x8A, 0x2FF, 0xB5F7, 0xAA, 
                0x2FF, 0xB402, 0xAA, 0x2FF, 0xB5F7, 0xCA, 0x2FF, 0xB402, 
                0xCA, 0x2FF, 0xB5F7, 0xEA, 0x2FF, 0xB402, 0xEA};

            static internal readonly ushort[] A09101_2 = {
                0x5A, 0xBA, 0x41, 0x9101, 0x1100, 0x42, 0x0, 
                0x1019, 0xA5, 0x77, 0x0, 0x2EB, 0x80, 0x0, 
                0x2F5, 0xFC0, 0x80FC, 0x2F6, 0x0, 0xCF1F, 0x22F6, 0x0, 0xCF1F, 
                0x42F6, 0x0, 0xCF1F, 0x62F6, 0x0, 0xCF1F, 0x82F6, 0x0, 
                0xCF1F, 0x2FF, 0xA340, 0x8A, 0x2FF, 0xA340, 0xAA, 0x2FF, 
                0xA340, 0xCA, 0x2FF, 0xA340, 0xEA, 0x2FF, 0xED60, 0x8A, 
                0x2FF, 0xED60, 0xAA, 0x2FF, 0xED60, 0xCA, 0x2FF, 0xED60, 
                0xEA, 0x2FF, 0xEE60, 0x8A, 0x2FF, 0xEE60, 0xAA, 0x2FF, 
                0xEE60, 0xCA, 0x2FF, 0xEE60, 0xEA, 0x2FF, 0xEB03, 0x8A, 
                0x2FF, 0xEB03, 0xAA, 0x2FF, 0xEB03, 0xCA, 0x2FF, 0xEB03, 
                0xEA, 0x3F2, 0xF1C1, 0x0, 0x23F2, 0xF1C1, 0x0, 0x43F2, 0xF1C1, 
                0x0, 0x63F2, 0xF1C1, 0x0, 0x83F2, 0xF1C1, 0x0};
            #endregion predefined eeprom values that plxSwitch will check for
        }
        #endregion performance statistics classes and methods

        #region initialize system
        /// <summary>
        /// Scans for devices, and prints a notice and returns when none are found.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            int devicesFound = plx.scanDevices ();
            if (devicesFound == 0) {
                Console.WriteLine ("No PLX devices found.");
                return;
            }

            foreach (var switching in plx.adapters) {
            }
        }

        /// <summary>
        /// get performance statistics
        /// </summary>
        internal void getPerfStats () {
            // Walks every slot and dereferences it, so ports must hold no empty slots, as after
            // resizePorts. The array index is what getErrors passes on to the register helpers.
            // The first call per port creates a perfTimer, which starts counting, so use figures
            // appear from the second call on.
            for(int i=0; i < ports.Length; i++) {
                port port = ports[i];
                getErrors (port, i);
                if (port.perfTimer == null) {
                    port.perfTimer = new perfTimer (port);
                }
                else {
                    port.perfTimer.getStats ();
                }
            }
        }

        /// <summary>
        /// stop performance monitoring and close devices
        /// </summary>
        internal void StopPerfStats () {
            foreach (port port in ports) {
                // Ports that never got a perfTimer are skipped.
                if (port.perfTimer != null) {
                    port.perfTimer.stop ();
                }
            }
        }

        void getErrors (port port, int portNumber) {
            uint dsc = getDeviceStatusAndControl (portNumber);
            // A failed read gives all ones: nothing is counted or written back.
            if (dsc == 0xffffffff) return;
            // The first call for a port only zeroes the counters, clears the status bits and marks
            // the port as reset. Errors are accumulated from the second call on, so nothing is
            // counted from before monitoring began.
            if (port.reset) {
                // For dsc = 0x00050000, bits 16 and 18 are set: one correctable and one fatal
                // error are counted, and no non-fatal one.
                uint ced = (dsc >>(int)deviceStatusAndControl.correctableErrorDetected) & 1; 
                uint ned = (dsc >> (int)deviceStatusAndControl.nonFatalErrorDetected) & 1; 
                uint fed = (dsc >> (int)deviceStatusAndControl.fatalErrorDetected) & 1; 
                port.correctableErrorCount += ced;
                port.nonFatalErrorCount += ned;
                port.fatalErrorCount += fed;
                // The switch-wide flag only gains bits here.
                fatalErrorDetected |= (byte)fed;
                setDeviceStatusAndControl (portNumber, dsc | errorReportingBitMask);
                // On chips with IDs above 0x8700, the status-bit count is replaced by hardware
                // counters. An Rx count of exactly 0xff is added to errorCount and the register is
                // reset. Bad TLP and DLLP counts are added to this pass's total, and any of bits 8
                // to 15 in the correctable status adds one to errorCount. For example, errorCount
                // 2, Rx 0x10, one bad TLP, no bad DLLP and status 0x0100 give errorCount 3 and
                // correctableErrorCount 3 + 17 = 20.
                if (plxChip > 0x8700) {
                    port.correctableErrorCount = 0;
                    UInt32 rxErrors = getRxErrorCount (portNumber);
                    if (rxErrors == 0xff) {
                        port.errorCount += rxErrors;
                        resetRxErrorCount (portNumber);
                        rxErrors = 0;
                    }
                    rxErrors += getBadTLPCount (portNumber);
                    rxErrors += getBadDLLPCount (portNumber);
                    UInt32 correctableErrors = getCorrectableErrorStatus (portNumber);
                    correctableErrors &= 0xff00;
                    if (correctableErrors != 0) {
                        port.errorCount++;
                    }
                    resetCorrectableErrorStatus (portNumber);
                    port.correctableErrorCount = port.errorCount + rxErrors;
                }
            }
            else {
                setDeviceStatusAndControl (portNumber, dsc | errorReportingBitMask);
                // Zeroes the four counters on chips above 0x8700, so the next call counts only new
                // errors.
                if (plxChip > 0x8700) {
                    resetRxErrorCount (portNumber);
                    resetBadTLPCount (portNumber);
                    resetBadDLLPCount (portNumber);
                    resetCorrectableErrorStatus (portNumber);
                }
                port.reset = true;
            }
        }
        #endregion initialize system
    }
}
