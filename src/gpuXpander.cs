/*
 * Models one expansion chassis around a PLX switch, with a second downstream switch accepted on
 * the 0xA09180 and 0xA09190 boards. The constructor looks up the board description from a static
 * table and marks fan and power monitoring as available for listed adapter number ranges.
 * updateStatus refreshes the switches and caches fan, power, redundant power and sensor values,
 * which getFanStatus and getPowerStatus pack into bytes. Static helpers sort switches into host
 * interface cards, chassis and switches with a downstream switch. Board maps slot numbers to
 * switch ports for reading and writing G1 compatibility.
 */
using System;

namespace com.ixleria.allerel
{
    public sealed class gpuXpander : IComparable<gpuXpander>
    {
        /// <summary>
        /// Set through hostSwitch, whose setter also empties the device list and count of every
        /// port.
        /// </summary>
        private plxSwitch upstreamSwitch;
        /// <summary>
        /// Index 0 is the constructor's switch; only downStreamSwitch grows the array to two.
        /// </summary>
        private plxSwitch[] switches = new plxSwitch[1];
        private uint boardNumber;
        private Board board;
        /// <summary>
        /// These start as notImplemented, and the constructor raises supported boards to unknown.
        /// updateStatus does nothing while fanStatus is still notImplemented.
        /// </summary>
        private FanStatus fanStatus = FanStatus.notImplemented;
        private FanControl fanControl = FanControl.notImplemented;
        private PowerStatus powerStatus = PowerStatus.notImplemented;
        private PowerStatus redundantPowerStatus = PowerStatus.notImplemented;
        private uint sensorReading;

        public gpuXpander(plxSwitch Switch)
        {
            switches[0] = Switch;
            boardNumber = Switch.adapterNumber;
            // getBoard returns null when no table entry covers the number; getSlotCount checks for
            // that.
            board = Board.getBoard(boardNumber);

            // Fan monitoring ranges. 0xA08025 falls in the first range, so its fan fields become
            // unknown, while 0xA08020 and 0xA08021 stay notImplemented.
            if (boardNumber >= 0xA08022 && boardNumber <= 0xA08029
                || boardNumber >= 0xA08062 && boardNumber <= 0xA08069
                || boardNumber >= 0xA08071 && boardNumber <= 0xA08079
                || boardNumber >= 0xA08090 && boardNumber <= 0xA08099
                || boardNumber >= 0xA09010 && boardNumber <= 0xA09019
                || boardNumber >= 0xA09030 && boardNumber <= 0xA09039
                || boardNumber >= 0xA09040 && boardNumber <= 0xA09049
                || boardNumber >= 0xA09070 && boardNumber <= 0xA09079
                || boardNumber >= 0xA09100 && boardNumber <= 0xA09109
                || boardNumber >= 0xA09120 && boardNumber <= 0xA09129
                || boardNumber >= 0xA09150 && boardNumber <= 0xA09159
                || boardNumber >= 0xA09180 && boardNumber <= 0xA09189
                || boardNumber >= 0xA09190 && boardNumber <= 0xA09199
                || boardNumber >= 0xA09200 && boardNumber <= 0xA09209)
            {
                fanStatus = FanStatus.unknown;
                fanControl = FanControl.unknown;
            }
            // Power monitoring uses nearly the same ranges, but it starts at 0xA08023 and leaves
            // out the 0xA0806x, 0xA0807x, 0xA0809x and 0xA0903x ranges. So 0xA08022 gets fan
            // status but no power status.
            if (boardNumber >= 0xA08023 && boardNumber <= 0xA08029
                || boardNumber >= 0xA09010 && boardNumber <= 0xA09019
                || boardNumber >= 0xA09040 && boardNumber <= 0xA09049
                || boardNumber >= 0xA09070 && boardNumber <= 0xA09079
                || boardNumber >= 0xA09100 && boardNumber <= 0xA09109
                || boardNumber >= 0xA09120 && boardNumber <= 0xA09129
                || boardNumber >= 0xA09150 && boardNumber <= 0xA09159
                || boardNumber >= 0xA09180 && boardNumber <= 0xA09189
                || boardNumber >= 0xA09190 && boardNumber <= 0xA09199
                || boardNumber >= 0xA09200 && boardNumber <= 0xA09209)
            {
                powerStatus = PowerStatus.unknown;
            }
        }

        internal uint adapterNumber
        {
            get { return boardNumber; }
            set{ boardNumber = value;}
        }

        internal plxSwitch plxSwitch { get { return switches[0]; } }

        /// <summary>
        /// Accepts the switch only when its board is 0xA09180 or 0xA09190, it is a 0x8780 chip, and
        /// its first port's primary bus equals the secondary bus of port 4 on the first switch. Any
        /// other value is ignored without error, and a second accepted value replaces the first.
        /// </summary>
        internal plxSwitch downStreamSwitch{
            set{
                if (value == null ) {
                    return;
                }
                plxSwitch sw = value;
                Board board = Board.getBoard(sw.adapterNumber);
                if (board == null) {
                    return;
                }
                if ((board.boardnum == 0xA09180 && sw.plxChip == 0x8780 && sw.ports[0].primaryBus == plxSwitch.getPort(4).secondaryBus)
                    || (board.boardnum == 0xA09190 && sw.plxChip == 0x8780 && sw.ports[0].primaryBus == plxSwitch.getPort(4).secondaryBus)) {
                    Array.Resize<plxSwitch>(ref switches, 2);
                    switches[1] = value;
                }
            }
        }

        internal plxSwitch hostSwitch
        {
            set
            {
                upstreamSwitch = value;
                foreach (plxSwitch.port p in upstreamSwitch.ports)
                {
                    Array.Resize<pciDevice>(ref p.pciDevices, 0);
                    p.deviceCount = 0;
                }
            }
            get { return upstreamSwitch; }
        }

        internal bool hasHostSwitch { get { return upstreamSwitch != null; } }

        internal int switchCount
        {
            get
            {
                int result = 0;
                foreach (plxSwitch Switch in switches)
                {
                    if (Switch != null)
                        result++;
                }
                return result;
            }
        }

        internal plxSwitch[] Switches { get { return switches; } }

        public uint switchDevice { get { return switches[0].getDeviceID(); } }

        /// <summary>
        /// Every switch is updated first, but fan, power and sensor values are read from the first
        /// switch only.
        /// </summary>
        internal void updateStatus()
        {
            if (fanStatus == FanStatus.notImplemented)
                return;

            if (plxSwitch == null)
            {
                fanStatus = FanStatus.unknown;
                fanControl = FanControl.unknown;
                powerStatus = PowerStatus.unknown;
                redundantPowerStatus = PowerStatus.unknown;
                return;
            }
            foreach (plxSwitch Switch in switches)
                Switch.update();
            fanStatus = plxSwitch.getFanStatus();
            fanControl = plxSwitch.getFanControl();
            powerStatus = plxSwitch.getPowerStatus();
            // Only these four boards report redundant power; all others are reset to
            // notImplemented.
            if (board.boardnum == 0xA09100 || board.boardnum == 0xA09180 || board.boardnum == 0xA09190 || board.boardnum == 0xA09200)
            {
                redundantPowerStatus = plxSwitch.getRedundantPowerStatus();
            }
            else
            {
                redundantPowerStatus = PowerStatus.notImplemented;
            }
            sensorReading = plxSwitch.getSensors();
        }

        internal byte getFanStatus()
        {
            // Control goes in the high nibble and status in the low one, so a control of 2 and a
            // status of 1 give 0x21.
            int status = (byte)fanControl << 4;
            status |= ((byte)fanStatus);
            return (byte)status;
        }

        internal byte getPowerStatus()
        {
            // Power status takes bits 6 and 7, redundant power bits 4 and 5, and the fatal error
            // flag the low bits; 1, 2 and 1 give 0x61.
            int status = (byte)powerStatus << 6;
            status |= (byte)redundantPowerStatus << 4;
            status |= plxSwitch.fatalErrorDetected;
            return (byte)status;
        }

        /// <summary>
        /// No write happens when the control is already in the requested state, when
        /// notImplemented is requested, or on a board without fan control.
        /// </summary>
        internal FanControl updateFanControl(FanControl fanControl)
        {
            if (this.fanControl == fanControl)
                return fanControl;

            if (fanControl == FanControl.notImplemented || this.fanControl == FanControl.notImplemented)
            {
                return FanControl.notImplemented;
            }

            if (plxSwitch == null)
            {
                // Only the parameter is overwritten here, so the cached fanControl keeps its value
                // while unknown is returned.
                fanControl = FanControl.unknown;
                return fanControl;
            }
            // The switch's answer is returned but not stored; the next updateStatus reads the
            // control state back.
            return plxSwitch.setFanControl(fanControl);
        }

        internal uint getSensors() { return sensorReading; }

        internal ushort getTemperature(int switchIndex)
        {
            // An index past the switch array gives 0 instead of a reading.
            if (switchIndex >= switches.Length)
                return 0;
            return switches[switchIndex].temperature;
        }

        /// <summary>
        /// Host interface cards are never chassis. A 0xA09180 or 0xA09190 0x8780 switch seen as
        /// root is also excluded, because it is the downstream switch of its board.
        /// </summary>
        public static bool isXpander(plxSwitch adapter, bool isRoot)
        {
            if (isHIC(adapter))
                return false;
            // Adapter numbers that no table entry covers are never counted as chassis.
            Board board = Board.getBoard(adapter.adapterNumber);
            if (board != null) {
                if (isRoot && (board.boardnum == 0xA09180 || board.boardnum == 0xA09190) && adapter.plxChip == 0x8780)
                    return false;
                return true;
            }
            return false;
        }

        internal static bool isHIC(plxSwitch adapter)
        {
            Board board = Board.getBoard(adapter.adapterNumber);
            if (board != null ) {
                // Matching goes through getBoard's ten-number ranges, so 0xA09005 counts as the
                // 0xA09000 card.
                if (board.boardnum == 0xA07880 || board.boardnum == 0xA09000 || board.boardnum == 0xA09090)
                    return true;
            }
            return false;
        }

        internal static bool hasDownstreamSwitch(plxSwitch adapter, plxSwitch.port port) {
            Board board = Board.getBoard(adapter.adapterNumber);
            if (board != null)
            {
                // The test mirrors downStreamSwitch: port 4 of the 0x8796 switch on these two
                // boards leads to the 0x8780 switch.
                if ((board.boardnum == 0xA09180 && adapter.plxChip == 0x8796 && port.portProperties.PortNumber == 4)
                    || (board.boardnum == 0xA09190 && adapter.plxChip == 0x8796 && port.portProperties.PortNumber == 4))
                {
                    return true;
                }
            }
            return false;
        }

        public int CompareTo(gpuXpander other)
        {
            // The order is reversed, so a higher boardIndex sorts first; 5 against 2 returns -1.
            byte mine = plxSwitch.boardIndex, theirs = other.plxSwitch.boardIndex;
            if (mine < theirs)
                return 1;
            if (mine > theirs)
                return -1;
            return 0;
        }

        public int getSlotCount() { if (board == null) { return 0; } return board.getSlotCount(); }

        public uint getG1Compat(int slot)
        {
            // Slot numbers start at 1, and slot 0 or a slot beyond the table maps to port 0.
            int port = board.getPort(slot);
            uint read = switches[0].getPhyLayerControl(port);
            // uint.MaxValue passes through unchanged as a failed read; any other value is cut to
            // bit 0.
            if (read!= uint.MaxValue)
                read = read & 1;
            return read;
        }

        public bool setG1Compat(bool[] slots)
        {
            for (int s = 0; s < slots.Length; s++)
            {
                // Array index s is slot s + 1. On board 0xA07910, ports are {5, 8}, so a
                // three-entry array writes ports 5 and 8 and skips slot 3 as port 0.
                byte port = (byte)(board.getPort(s + 1));
                if (port == 0) continue;
                // The first failed port write returns false before the EEPROM is written, so the
                // EEPROM is saved only after every port write has succeeded.
                if (switches[0].setG1Compat(port, slots[s]) == false)
                {
                    return false;
                }
            }
            plx.plxStatus plxresult = switches[0].eepromWrite();
            if (plxresult != plx.plxStatus.ApiSuccess)
            {
                return false;
            }
            return true;
        }

        public uint getBoard() { return board.boardnum; }

        public override string ToString()
        {
            // The position is (~boardIndex & 7) + 1, so boardIndex 6 on board 0xA09100 prints
            // "A09100(2)" and boardIndex 7 prints 1.
            return boardNumber.ToString("X") + "(" + ((~plxSwitch.boardIndex & 0x7) + 1) + ")";
        }

        private class Board
        {
            /// <summary>
            /// Each entry gives a base board number, the switch port for each slot in slot order,
            /// and a double-wide flag. Host interface cards have no slot list.
            /// </summary>
            internal static Board[] boards = {
                new Board(0xA07870, new int[] { 1, 2, 3 }, false),
                new Board(0xA07880, null, false),
                new Board(0xA07910, new int[] { 5, 8 }, true),
                new Board(0xA07950, new int[] { 5, 1, 9, 7 }, false),
                new Board(0xA07970, new int[] { 9, 8, 6, 5 }, false),
                new Board(0xA07980, new int[] { 8, 4 }, true),
                new Board(0xA08020, new int[] { 20, 8, 16, 4 }, true),
                new Board(0xA08040, new int[] { 9, 8, 4, 5 }, false),
                new Board(0xA08050, new int[] { 4, 8 }, true),
                new Board(0xA08060, new int[] { 20, 8, 16, 4 }, false),
                new Board(0xA08070, new int[] { 4, 5, 9, 8 }, false),
                new Board(0xA08090, new int[] { 4, 5, 9, 8 }, false),
                new Board(0xA09000, null, false),
                new Board(0xA09010, new int[] { 9, 10, 2, 1 }, false),
                new Board(0xA09030, new int[] { 13, 12, 20, 8, 16, 4 }, true),
                new Board(0xA09040, new int[] { 13, 12, 20, 8, 16, 4 }, true),
                new Board(0xA09070, new int[] { 8, 16 }, true),
                new Board(0xA09090, null, false),
                new Board(0xA09100, new int[] { 4, 12, 16, 8 }, true),
                new Board(0xA09120, new int[] { 5, 4, 12, 20, 16, 8 }, true),
                new Board(0xA09150, new int[] { 16, 8 }, true),
                new Board(0xA09180, new int[] { 4, 12, 16, 8, 12, 20, 16, 8 }, true),
                new Board(0xA09190, new int[] { 5, 4, 13, 12, 17, 16, 9, 8, 13, 12, 21, 20, 17, 16, 9, 8 }, false),
                new Board(0xA09200, new int[] { 5, 4, 13, 12, 17, 16, 9, 8 }, false),
            };
            internal uint boardnum;
            private int[] slots;
            private bool doubleWide;

            private Board(uint boardnum, int[] slots, bool doubleWide)
            {
                this.boardnum = boardnum;
                this.slots = slots;
                this.doubleWide = doubleWide;
            }

            internal static Board getBoard(uint boardnum)
            {
                foreach (Board board in boards)
                {
                    // An entry covers its base number through base plus nine, and the first
                    // covering entry in table order wins.
                    if (board.boardnum <= boardnum && boardnum <= board.boardnum + 9)
                        return board;
                }
                return null;
            }

            internal int getSlotCount() { return slots.Length; }

            /// <summary>
            /// With slots {8, 16}, slot 2 returns port 16, and slot 0 or 3 returns 0.
            /// </summary>
            internal int getPort(int slotNumber)
            {
                if (slotNumber == 0)
                    return 0;
                if (slotNumber > slots.Length)
                    return 0;
                return slots[slotNumber - 1];
            }

            private bool isDoubleWide() { return doubleWide; }
        }
    }
}
