using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Xunit;
using com.ixleria.allerel;

namespace cvAgent.Tests
{
    // The NVAPI path through the stand-in (stubs/libnvapi64.so): in the cvacs child as the
    // agent reaches it, and nvidiaGPU's rules in this process.
    public class NvapiTests
    {
        // The test's output folder (the assemblies themselves run from a shadow copy).
        static string file(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        // The GPUs of test.hw, scanned in this process.
        static nvidiaGPU[] scan()
        {
            Environment.SetEnvironmentVariable("ALLEREL_HW", file("data/test.hw"));
            Nvidia nvidia = new Nvidia();
            Assert.Equal(NvStatus.OK, nvidia.scan());
            return nvidia.getGPUs();
        }

        [Fact]
        public void cvacsChildScansTheDescribedGpus()
        {
            Process child = new Process();
            child.StartInfo.FileName = file("cvAgent.exe");
            child.StartInfo.Arguments = "cvacs";
            child.StartInfo.UseShellExecute = false;
            child.StartInfo.EnvironmentVariables["ALLEREL_HW"] = file("data/test.hw");
            child.Start();
            try
            {
                // One client channel per process, as the agent (cvAgent.startChild) does.
                if (!ChannelServices.RegisteredChannels.OfType<IpcClientChannel>().Any())
                    ChannelServices.RegisterChannel(new IpcClientChannel(), false);
                Nvidia nvidia = (Nvidia)Activator.GetObject(typeof(Nvidia), "ipc://cvacs/nvidiaServer");
                NvStatus status = NvStatus.UNKNOWN;
                for (int i = 0; i < 50 && status == NvStatus.UNKNOWN; i++)
                {
                    try { status = nvidia.scan(); }
                    catch (Exception) { Thread.Sleep(200); }
                }
                Assert.Equal(NvStatus.OK, status);
                // The Tesla K40c: the record of nvapiSerialize
                BinaryReader r = new BinaryReader(new MemoryStream(nvidia.getGPUs()[0].serialize()));
                Assert.Equal("Tesla K40c", AgentClient.str(r));
                Assert.Equal("0323915012345\0\0\0", AgentClient.str(r));   // 16-byte board number
                // api 1; one sensor: controller, default min and max, 41 C, target GPU; status OK
                Assert.Equal(new byte[] { 1, 1, 1, 0, 127, 41, 1, 0 }, r.ReadBytes(8));
                Assert.Equal(new byte[] { 1720 & 0xFF, 0 }, r.ReadBytes(2));   // tach 1720 RPM (low byte), status OK
                r.ReadBytes(1 + 12 + 1);    // one cooler
                Assert.Equal(new byte[] { 3, 12, 3, 0, 0 }, r.ReadBytes(5));   // P-state loads
                Assert.Equal(39048, r.ReadUInt16());
                Assert.Equal("r390_00", AgentClient.str(r));
                // No display: the frame buffer size is total and free memory, status EXPECTED_DISPLAY_HANDLE.
                Assert.Equal(11713536u, r.ReadUInt32());
                Assert.Equal(11713536u, r.ReadUInt32());
                Assert.Equal(new byte[] { 0x9A, 1, 0xE9, 2, 0, 0, 0 }, r.ReadBytes(7));  // one clock, 745 MHz; power
                Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
                // A second child finds the port name taken: Initialize logs it and returns, and the process ends.
                Process second = Process.Start(new ProcessStartInfo(file("cvAgent.exe"), "cvacs") { UseShellExecute = false });
                Assert.True(second.WaitForExit(10000));
                Assert.Equal(0, second.ExitCode);
            }
            finally
            {
                if (!child.HasExited)
                    child.Kill();
                child.WaitForExit(5000);
            }
        }

        [Fact]
        public void loadsFallBackToUsagesAndSlot30OverridesSlot0()
        {
            // The GTX 1080 Ti: no P-states, usages 3, 1, 0; clock slots 0 and 30; a display.
            nvidiaGPU gpu = scan()[1];
            Assert.Equal(NvStatus.OK, gpu.loads.status);
            Assert.Equal(new uint[] { 3, 1, 0 }, gpu.loads.load);
            Assert.Equal(new uint[] { 1582 }, gpu.clocks.speed);
            Assert.Equal(NvStatus.OK, gpu.memoryInfo.status);
        }

        [Fact]
        public void powerRoundsToWattsWithAnExactHalfDown()
        {
            nvidiaGPU gpu = scan()[0];
            // milliwatts in, the record's last field (whole watts) out
            Func<uint, ushort> watts = mw => { gpu.powerUsage = mw; byte[] r = gpu.serialize(); return BitConverter.ToUInt16(r, r.Length - 2); };
            Assert.Equal(150, watts(150500));
            Assert.Equal(151, watts(150501));
        }

        [Fact]
        public void missingFunctionsGiveNullDelegate()
        {
            nvidiaGPU gpu = scan()[0];
            FieldInfo[] fields = new[] { "GPU_GetThermalSettings", "GPU_GetTachReading", "GPU_GetCoolerSettings",
                "GPU_GetDynamicPstatesInfoEx", "GPU_GetPhysicalFrameBufferSize", "GPU_GetAllClocks", "EnumPhysicalGPUs" }
                .Select(name => typeof(NVAPI).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)).ToArray();
            object[] saved = fields.Select(f => f.GetValue(null)).ToArray();
            try
            {
                foreach (FieldInfo f in fields)
                    f.SetValue(null, null);
                gpu.update(new NvDisplayHandle());
                Assert.All(new[] { gpu.thermalSettings.status, gpu.tachReading.status, gpu.coolerSettings.status,
                    gpu.loads.status, gpu.memoryInfo.status, gpu.clocks.status }, s => Assert.Equal(NvStatus.NULL_DELEGATE, s));
                Assert.Equal(NvStatus.NULL_DELEGATE, new Nvidia().scan());
            }
            finally
            {
                for (int i = 0; i < fields.Length; i++)
                    fields[i].SetValue(null, saved[i]);
            }
        }
    }
}
