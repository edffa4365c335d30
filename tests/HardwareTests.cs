using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;
using com.ixleria.allerel;

namespace cvAgent.Tests
{
    // Switches and GPUs through the stand-ins: one test per job as the agent's cycle joins it,
    // then the rules the jobs rest on (data/rules.hw).
    public class HardwareTests
    {
        static int loads;

        // The stand-ins re-read a description when ALLEREL_HW changes: a path of its own per load gives
        // it as written. NVML and ADL start uninitialized, as in a new process.
        static void load(string name)
        {
            Environment.SetEnvironmentVariable("ALLEREL_HW", AppDomain.CurrentDomain.BaseDirectory + "/data"
                + string.Concat(Enumerable.Repeat("/.", ++loads)) + "/" + name);
            foreach (Type t in new[] { typeof(nvml), typeof(AtiAdapterScanner) })
                t.GetField("initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        static int scan(string name) { load(name); return plx.scanDevices(); }

        static plxSwitch chip(int id) { return plx.adapters.Single(s => s.plxChip == id); }

        static uint register(plxSwitch s, uint offset)  // of port 0
        {
            return (uint)typeof(plxSwitch).GetMethod("plxRegisterRead", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(s, new object[] { 0, offset });
        }

        static BinaryReader reader(byte[] record) { return new BinaryReader(new MemoryStream(record)); }

        static string[] strings(BinaryReader r, int n) { return Enumerable.Range(0, n).Select(i => AgentClient.str(r)).ToArray(); }

        [Fact]
        public void switchScanReadsTheChassisStatus()
        {
            Assert.Equal(2, scan("test.hw"));
            gpuXpander x = new gpuXpander(plx.adapters.Single(s => gpuXpander.isXpander(s, true)));
            x.updateStatus();
            // board, slots, fan auto and good, power and redundant power good and no fatal error, temperature
            Assert.Equal(new[] { 0xA09100, 4, 0x01, 0x50, 0x1A2 }, new[] { (int)x.getBoard(), x.getSlotCount(), x.getFanStatus(), x.getPowerStatus(), x.getTemperature(0) });
        }

        [Fact]
        public void gpusArePlacedOnTheirPortsAndTheRestReturned()
        {
            scan("test.hw");
            Assert.Empty(plx.scanBuses(plx.gpuScan()));
            plxSwitch chassis = chip(0x8780);
            // Port 8's GPU sits behind another PCIe switch; port 16 is empty.
            Assert.Equal(new[] { "", "5:0", "8:0", "9:0", "" }, new[] { 0, 4, 8, 12, 16 }
                .Select(n => string.Join(",", chassis.getPort(n).pciDevices.Select(d => d.bus + ":" + d.slot))));
            scan("hic.hw");  // no chassis: every GPU is returned
            Assert.Equal(new byte[] { 3, 4 }, plx.scanBuses(plx.gpuScan()).Select(d => d.bus));
        }

        [Fact]
        public void gen1CompatibilityIsWrittenToTheEepromForTheNextReset()
        {
            scan("rules.hw");
            gpuXpander x = new gpuXpander(chip(0x8696));
            uint[] registers = { 0, 1, 0, 1 };  // slots 1-4: ports 20, 8, 16, 4
            Assert.Equal(registers, Enumerable.Range(1, 4).Select(x.getG1Compat));
            Assert.True(x.setG1Compat(new[] { true, false, true, false }));
            // The switch loads its registers from the EEPROM at reset; until then they keep their values.
            Assert.Equal(registers, Enumerable.Range(1, 4).Select(x.getG1Compat));
            plx.scanDevices();
            // Entries for 0x224 of ports 20, 8, 16, 4 appended: bit 0 as asked, the other bits kept.
            Assert.Equal(new ushort[] { 0x5A, 0x1E, 0x41, 0x8023, 0x1000,
                0xA089, 1, 0, 0x4089, 2, 0, 0x8089, 0x11, 0, 0x2089, 0, 0 }, chip(0x8696).rom.getData());
        }

        [Fact]
        public void eepromUpdateIsReadBackThroughTheSwitch()
        {
            scan("test.hw");
            plxSwitch hic = chip(0x8733);
            Assert.Equal(new byte[] { 1, 2, 3 }, hic.getEepromUpdates());
            Assert.Equal(plx.plxStatus.ApiSuccess, hic.updateEeprom(3));
            plx.scanDevices();
            // The stored image of revision 3 with this board's serial number, 0x12345
            ushort[] image = (ushort[])plxSwitch.eeprom.A09091_3.Clone();
            image[6] = 0x2345;
            image[7] = 1;
            Assert.Equal(image, chip(0x8733).rom.getData());
        }

        [Fact]
        public void nvmlScanRecordHoldsTheReadings()
        {
            load("test.hw");
            Assert.Equal(nvmlReturn_t.NVML_SUCCESS, nvml.scan());
            Assert.Equal(new uint[] { 5, 8 }, nvml.getGPUs().Select(g => g.bus));
            BinaryReader r = reader(nvml.getGPUs()[0].serialize());
            Assert.Equal(new[] { "Tesla K40c", "0323915012345" }, strings(r, 2));
            Assert.Equal(2, r.ReadByte());
            Assert.Equal("390.48", AgentClient.str(r));
            // driver model TCC now and pending; 41 C, GPU sensor; fan 23 %; use 12 % and 3 %; statuses 0
            Assert.Equal(new byte[] { 1, 1, 41, 0, 0, 23, 0, 12, 3, 0 }, r.ReadBytes(10));
            Assert.Equal(new[] { 11439UL << 20, 10189UL << 20, 1250UL << 20 }, new[] { r.ReadUInt64(), r.ReadUInt64(), r.ReadUInt64() });
            Assert.Equal(0, r.ReadByte());
            Assert.Equal(new[] { "2081.0204.00.07", "3.0", "N/A" }, strings(r, 3));
            Assert.Equal(new uint[] { 68, 745, 0 }, new uint[] { r.ReadUInt16(), r.ReadUInt32(), r.ReadByte() });  // W, core MHz, status
            Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
        }

        [Fact]
        public void nvmlToolEndsWhenNoLibraryLoads()
        {
            // nvml.exe as `make` builds it, with no NVML library on the path: init fails, Main returns 1.
            ProcessStartInfo start = new ProcessStartInfo("mono", AppDomain.CurrentDomain.BaseDirectory + "/../../../../build/nvml.exe");
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = "";
            Process tool = Process.Start(start);
            Assert.Equal("", tool.StandardError.ReadToEnd());
            tool.WaitForExit();
            Assert.Equal(1, tool.ExitCode);
        }

        [Fact]
        public void adlScanRecordHoldsTheReadings()
        {
            load("test.hw");
            AtiAdapterScanner adl = new AtiAdapterScanner();
            Assert.Equal(adlReturnCode.ADL_OK, adl.scan());
            // ADL lists the GeForce first: only the Radeon is kept, with its own readings.
            atiGPU gpu = adl.getGPUs().Single();
            Assert.Equal(new uint[] { 9, 0 }, new[] { gpu.bus, gpu.slot });
            BinaryReader r = reader(gpu.serialize());
            Assert.Equal(new[] { "Radeon (TM) RX 480 Graphics", "" }, strings(r, 2));
            Assert.Equal(new byte[] { 3, 0 }, r.ReadBytes(2));  // api 3, 0 % busy
            Assert.Equal(30000, r.ReadInt32());  // 300 MHz engine clock in 10 kHz
            Assert.Equal(new byte[] { 0, 38, 0, 22, 0 }, r.ReadBytes(5));  // status; 38.5 C, status; fan 22 %, status
            // More adapters than the buffer's 40 records: the records it holds are read.
            File.WriteAllLines(AppDomain.CurrentDomain.BaseDirectory + "/data/many.hw", Enumerable.Range(1, 41)
                .Select(b => "device " + b.ToString("x2") + ":00.0 vendor=0x1002 device=0x67df class=0x030000"));
            load("many.hw");
            Assert.Equal(adlReturnCode.ADL_OK, adl.scan());
            Assert.Equal(40, adl.getGPUs().Length);
        }

        [Fact]
        public void bandwidthTestRunsOnTheNextCudaScan()
        {
            load("test.hw");
            Cuda cuda = new Cuda();
            cuda.scan();
            Assert.Equal(Cuda.status.GOOD, cuda.cudaStatus);
            cuda.bwtestStart();
            cuda.scan();  // starts device 0's test
            byte[] record = null;  // until device 0's device to host figure is in
            for (int i = 0; i < 300 && (record == null || BitConverter.ToUInt16(record, 30) == 0); i++, Thread.Sleep(100))
                record = cuda.serialize();
            BinaryReader r = reader(record);
            // signature, 2 devices, driver and runtime versions; device 0: signature, name, 3.5, KB, SMs
            Assert.Equal(new[] { 0x0CDA, 2, 9010, 9010, 0xCDA0 }, new int[] { r.ReadUInt16(), r.ReadByte(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16() });
            Assert.Equal("Tesla K40c", AgentClient.str(r));
            Assert.Equal(new[] { 3, 5, 11439 * 1024, 15 }, new int[] { r.ReadByte(), r.ReadByte(), r.ReadInt32(), r.ReadByte() });
            Assert.True(r.ReadUInt16() > 0 && r.ReadUInt16() > 0, "MB/s host to device and back");
            Assert.Equal(new byte[] { 5, 0, 0, 1 }, r.ReadBytes(4));  // bus, slot, TCC, ECC
        }

        [Fact]
        public void noGpusGiveTheNoneFoundStatuses()
        {
            scan("nogpu.hw");
            Assert.Empty(plx.scanBuses(plx.gpuScan()));
            Assert.Equal(nvmlReturn_t.NVML_ERROR_DRIVER_NOT_LOADED, nvml.scan());
            Assert.Empty(nvml.getGPUs());
            AtiAdapterScanner adl = new AtiAdapterScanner();
            Assert.Equal(adlReturnCode.ADL_ERR, adl.scan());
            Assert.Empty(adl.getGPUs());
            Cuda cuda = new Cuda();
            cuda.scan();
            Assert.Equal(Cuda.status.NO_CUDA_DEVICES, cuda.cudaStatus);
            Assert.Equal(0, cuda.serialize()[2]);  // device count
        }

        [Fact]
        public void adapterNumberIsReadInPackedAndPlainFormats()
        {
            scan("rules.hw");
            Func<plxSwitch, uint[]> id = s => new uint[] { s.adapterNumber, s.boardRevision, s.eepromRevision, s.serialNumber, s.acsDisabled };
            // Plain: the number as is, both revisions in the revision register, no serial number.
            Assert.Equal(new uint[] { 0xA07950, 2, 3, 0xFFFFFFFF, 0 }, id(chip(0x8624)));
            // Packed (bit 28): ACS flag and revisions - 1 in the top bits; the revision register is the serial.
            Assert.Equal(new uint[] { 0xA09120, 4, 3, 0xC0FFEE, 1 }, id(chip(0x8748)));
        }

        [Fact]
        public void boardIndexIsReadByChipFamily()
        {
            scan("rules.hw");
            // GPIO bits 0-2 (8696); 2-3 and 7 (8624); 1-2 (8748), 0-1 (8796, 8780) and 4; 7 for others
            Assert.Equal(new byte[] { 3, 6, 5, 5, 4, 7 }, new[] { 0x8696, 0x8624, 0x8748, 0x8796, 0x8780, 0x8724 }.Select(c => chip(c).boardIndex));
        }

        [Fact]
        public void fanAndPowerFollowTheChipsGpioBits()
        {
            scan("rules.hw");
            gpuXpander[] x = new[] { 0x8696, 0x8748, 0x8796, 0x8624 }.Select(c => new gpuXpander(chip(c))).ToArray();
            Array.ForEach(x, each => each.updateStatus());
            // Fan control << 4 | status; power << 6 | redundant power << 4 | fatal error (bits in rules.hw).
            // The 8624's board has neither; only 0xA09180 (of these) has redundant power, absent here.
            Assert.Equal(new byte[] { 0x01, 0x11, 0x00, 0x22 }, x.Select(each => each.getFanStatus()));
            Assert.Equal(new byte[] { 0x20, 0x60, 0x61, 0xA0 }, x.Select(each => each.getPowerStatus()));
            // Full drives the 8696's fan pin (direction bit 17) low (output bit 5), auto high; other bits stay.
            plxSwitch s = x[0].plxSwitch;
            Assert.Equal(FanControl.full, x[0].updateFanControl(FanControl.full));
            Assert.Equal(new uint[] { 0x20000, 0x01 }, new[] { register(s, 0x60c), register(s, 0x628) });
            x[0].updateStatus();
            Assert.Equal(0x11, x[0].getFanStatus());
            Assert.Equal(FanControl.auto, x[0].updateFanControl(FanControl.auto));
            Assert.Equal(new uint[] { 0x20000, 0x21 }, new[] { register(s, 0x60c), register(s, 0x628) });
            Assert.Equal(FanControl.notImplemented, x[3].updateFanControl(FanControl.full));  // a board with no fan control
        }

        [Fact]
        public void errorsAreCountedOnceFromTheSecondPass()
        {
            scan("rules.hw");
            plxSwitch s = chip(0x8696), s8780 = chip(0x8780);
            Func<plxSwitch, int, uint[]> counts = (sw, i) => new[] { sw.ports[i].correctableErrorCount, sw.ports[i].nonFatalErrorCount, sw.ports[i].fatalErrorCount };
            Action pass = () => { s.getPerfStats(); s8780.getPerfStats(); };
            // The first pass counts nothing (errors from before) and clears the counters of chips over 0x8700.
            pass();
            Assert.Equal(new uint[6], counts(s, 2).Concat(counts(s8780, 0)));
            Assert.Equal(new uint[] { 0, 0 }, new[] { s8780.getRxErrorCount(0), s8780.getBadTLPCount(0) });
            load("errors.hw");
            pass();
            Assert.Equal(new uint[] { 1, 1, 1 }, counts(s, 2));
            Assert.Equal(1, s.fatalErrorDetected);
            // Over 0x8700 correctable errors are the hardware's: 0xff rx errors, the status (both kept), 2 TLPs, 1 DLLP.
            Assert.Equal(new uint[] { 259, 1, 1 }, counts(s8780, 0));
            pass();  // the status written back was cleared and the counters reset on read: each detection is counted once
            Assert.Equal(new uint[] { 1, 1, 1, 256, 1, 1 }, counts(s, 2).Concat(counts(s8780, 0)));
            load("none.hw");  // no description: the switches no longer answer, and a failed read (all ones) counts nothing
            pass();
            Assert.Equal(new uint[] { 1, 1, 1, 256, 1, 1 }, counts(s, 2).Concat(counts(s8780, 0)));
        }

        [Fact]
        public void linkWidthIsReadTowardsTheHost()
        {
            scan("rules.hw");
            // Link status bits 20-25 of the first downstream port, or of the upstream port below another
            // switch (the 8796, below the HIC); -1 without that port.
            Assert.Equal(new[] { 8, 8, -1 }, new[] { 0x8696, 0x8796, 0x8624 }.Select(c => chip(c).getLinkWidth()));
        }

        [Fact]
        public void portUseIsInHundredthsOfAPercentOfTheLinkRate()
        {
            scan("rules.hw");
            plxSwitch s = chip(0x8696);
            s.getPerfStats();  // starts the counters
            Thread.Sleep(500);
            s.getPerfStats();
            // 1 % in and 2 % out of Gen3 x16, Gen2 x8 and Gen1 x4; none on an idle port and a link down with traffic.
            for (int i = 0; i < 5; i++)
            {
                double use = i < 3 ? 100 : 0;
                Assert.InRange(s.ports[i].ingressUse, use * 0.97, use * 1.03);
                Assert.InRange(s.ports[i].egressUse, use * 1.94, use * 2.06);
            }
            // A pass right after a timer starts has no measured interval: no use, and no division by it.
            plxSwitch.perfTimer timer = new plxSwitch.perfTimer(s.ports[0]);
            timer.getStats();
            timer.stop();
            Assert.Equal(0, s.ports[0].ingressUse);
        }

        [Fact]
        public void chassisRulesPickTheDownstreamAndHostSwitches()
        {
            scan("rules.hw");
            plxSwitch hic = chip(0x8733), primary = chip(0x8796), second = chip(0x8780);
            Assert.Equal(new[] { true, false }, new[] { gpuXpander.isHIC(hic), gpuXpander.isXpander(hic, false) });
            // A 0xA09180's 8780, behind port 4 of its 8796, is a chassis switch but not a chassis of its own.
            Assert.Equal(new[] { true, false, true }, new[] { gpuXpander.isXpander(second, false), gpuXpander.isXpander(second, true), gpuXpander.isXpander(primary, true) });
            second.adapterNumber = 0xA09190;  // so is a 0xA09190's
            Assert.False(gpuXpander.isXpander(second, true));
            Assert.Equal(new[] { false, true }, primary.ports.Select(p => gpuXpander.hasDownstreamSwitch(primary, p)));
            gpuXpander x = new gpuXpander(primary);
            x.downStreamSwitch = chip(0x8748);  // another board's: refused
            x.downStreamSwitch = primary.downstreamSwitch;
            Assert.Equal(new[] { primary, second }, x.Switches);
            x.hostSwitch = primary.upstreamSwitch;  // the HIC: its ports list no devices
            Assert.All(hic.ports, p => Assert.Empty(p.pciDevices));
        }
    }
}
