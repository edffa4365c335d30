/*
 * Runs the agent in-process and drives it through its TCP listener. AgentFixture points the agent
 * at data/test.hw and writes a config with a free port. It then shortens the intervals, calls the
 * non-public OnStart by reflection, and waits until a status shows the chassis and the child's
 * CUDA devices; Dispose calls OnStop. AgentTests shares one fixture, so each test that changes fan
 * control, the stress timer or the listener port sets it back before ending. AgentChildTests
 * builds its own fixture because it kills the child process.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;
using com.ixleria.allerel;
using Agent = com.ixleria.allerel.cvAgent;

namespace cvAgent.Tests
{
    // The agent as `cvAgent.exe console` runs it, on tests/data/test.hw, with its cvacs child.
    public class AgentFixture : IDisposable
    {
        internal cvAgentLinux agent = new cvAgentLinux();
        internal int port;

        public AgentFixture()
        {
            // Set before OnStart so the agent's first cycle scans this description.
            Environment.SetEnvironmentVariable("ALLEREL_HW", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "test.hw"));
            PanelTests.useTempConfig();
            port = freePort();
            // OnStart opens the listener on the port written here; custom command 140 later
            // returns to it.
            Agent.writeConfig(new agentConfig { listenerPort = port });
            // Short intervals let cycle-driven changes, and the end of a stress test, show up well
            // inside waitFor's window of about 20 seconds.
            Agent.CYCLE_INTERVAL = 300;
            Agent.STRESS_TEST_INTERVAL = 1500;
            // Cast to object so the empty string[] is passed as OnStart's single argument. Without
            // the cast it would be taken as the params array itself, and Invoke would get no
            // arguments.
            call("OnStart", (object)new string[0]);
            // Up once the first cycle has found the chassis and the child's CUDA devices.
            waitFor(() => { using (AgentClient c = new AgentClient(port)) { Status s = c.status(); return s.xpanders.Count == 1 && s.cudaRecord.Length > 7; } });
        }

        internal object call(string method, params object[] args)
        {
            // Finds a non-public instance method by name and returns its result, or null for a
            // void method. Exceptions from the method arrive wrapped in TargetInvocationException.
            return typeof(cvAgentLinux).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(agent, args);
        }

        internal static int freePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped again so
            // the agent can bind that number.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        internal static void waitFor(Func<bool> done)
        {
            // Polls up to 100 times, 200 ms apart. Exceptions, such as a refused connection before
            // the listener is up, count as not done. The final check is outside the try, so its
            // exception or false result fails the test.
            for (int i = 0; i < 100; i++)
            {
                try { if (done()) return; }
                catch (Exception) { }
                Thread.Sleep(200);
            }
            Assert.True(done());
        }

        public void Dispose()
        {
            call("OnStop");
        }
    }

    /// <summary>
    /// xUnit makes one AgentFixture for all tests in this class. The assembly disables test
    /// parallelization, so the tests use it one at a time, in no fixed order.
    /// </summary>
    public class AgentTests : IClassFixture<AgentFixture>
    {
        AgentFixture fixture;
        public AgentTests(AgentFixture fixture) { this.fixture = fixture; }

        // The CUDA record's devices: name and the two bandwidth figures.
        static Tuple<string, ushort, ushort>[] cudaDevices(byte[] record)
        {
            // Layout: UInt16 0x0CDA, a device count byte, then 4 bytes of driver and runtime
            // versions. Each device follows with a UInt16 of 0xCDA0 plus its index, the name, and
            // 7 bytes of version, memory and multiprocessor count. After those come the two UInt16
            // bandwidth figures and 4 bytes of bus, slot, TCC and ECC.
            BinaryReader r = new BinaryReader(new MemoryStream(record));
            Assert.Equal(0x0CDA, r.ReadUInt16());
            Tuple<string, ushort, ushort>[] devices = new Tuple<string, ushort, ushort>[r.ReadByte()];
            r.ReadBytes(4);
            for (int i = 0; i < devices.Length; i++)
            {
                Assert.Equal(0xCDA0 + i, r.ReadUInt16());
                string name = AgentClient.str(r);
                r.ReadBytes(7);
                devices[i] = Tuple.Create(name, r.ReadUInt16(), r.ReadUInt16());
                r.ReadBytes(4);
            }
            return devices;
        }

        [Fact]
        public void statusHoldsChassisGpusAndCuda()
        {
            using (AgentClient client = new AgentClient(fixture.port))
            {
                Status s = client.status();
                Xpander x = s.xpanders.Single();
                Assert.Equal(0xA09100u, x.board);
                Assert.Equal(0x54321u, x.serialNumber);
                Assert.Equal(0x01, x.fan);      // auto << 4 | good
                Assert.Equal(0x50, x.power);    // power good << 6 | redundant good << 4
                Assert.Equal(new ushort[] { 0x1A2 }, x.temperatures);
                Assert.Equal(new byte[] { 7, 2, 0 }, s.apiVersion);
                Device tesla = x.switches[0].Single(p => p.number == 4).devices.Single();
                Assert.Equal(0x10DE, tesla.vendor);
                Assert.Equal("Tesla K40c", tesla.name);
                Assert.Equal(2, tesla.afterStrings().ReadByte());    // the NVML record
                Device radeon = x.switches[0].Single(p => p.number == 12).devices.Single();
                Assert.Equal(3, radeon.afterStrings().ReadByte());   // the ADL record
                Assert.Equal(new[] { "Tesla K40c", "GeForce GTX 1080 Ti" }, cudaDevices(s.cudaRecord).Select(d => d.Item1));
            }
        }

        [Fact]
        public void fanControlIsSetAndShownByTheNextStatus()
        {
            using (AgentClient client = new AgentClient(fixture.port))
            {
                byte[] payload;
                // Command 2 takes the chassis index (0) and then the FanControl value; the payload
                // echoes the value that was set.
                Assert.Equal(0, client.ask(out payload, 2, 0, (byte)FanControl.full));
                Assert.Equal(new[] { (byte)FanControl.full }, payload);
                // The new control appears in the fan byte's high nibble only after a later cycle,
                // hence the polling: full gives 0x11, auto gives 0x01.
                AgentFixture.waitFor(() => client.status().xpanders[0].fan == 0x11);
                // Back to auto, so statusHoldsChassisGpusAndCuda still sees 0x01 whenever it runs.
                Assert.Equal(0, client.ask(out payload, 2, 0, (byte)FanControl.auto));
                AgentFixture.waitFor(() => client.status().xpanders[0].fan == 0x01);
            }
        }

        [Fact]
        public void bandwidthTestShowsInALaterStatus()
        {
            using (AgentClient client = new AgentClient(fixture.port))
            {
                byte[] payload;
                // Command 3 starts the bandwidth test; the polling below waits for both figures of
                // every device.
                Assert.Equal(0, client.ask(out payload, 3));
                AgentFixture.waitFor(() => cudaDevices(client.status().cudaRecord).All(d => d.Item2 > 0 && d.Item3 > 0));
                Assert.Equal(0, client.ask(out payload, 4));
            }
        }

        [Fact]
        public void stressTestStopsOnCommandAndAfterItsInterval()
        {
            // The timer is a private field of the base agent type, read from the fixture's agent
            // by reflection.
            FieldInfo timer = typeof(Agent).GetField("stressTimer", BindingFlags.NonPublic | BindingFlags.Instance);
            using (AgentClient client = new AgentClient(fixture.port))
            {
                byte[] payload;
                // Command 5 sets the timer and command 6 clears it before answering, so each is
                // checked without polling.
                Assert.Equal(0, client.ask(out payload, 5));
                Assert.NotNull(timer.GetValue(fixture.agent));
                Assert.Equal(0, client.ask(out payload, 6));
                Assert.Null(timer.GetValue(fixture.agent));
                Assert.Equal(0, client.ask(out payload, 5));
                // The timer is started again and left to run out after STRESS_TEST_INTERVAL, so
                // the test ends with no stress test running.
                AgentFixture.waitFor(() => timer.GetValue(fixture.agent) == null);
            }
        }

        [Fact]
        public void customCommandsMoveTheListener()
        {
            int moved = AgentFixture.freePort();
            fixture.call("OnCustomCommand", 128);
            // The port is sent as five decimal digits, most significant first, each as 130 plus
            // the digit, between 128 and 129. For 50123 the masks 10000, 1000, 100, 10 and 1 give
            // 135, 130, 131, 132, 133. A four-digit port starts with 130 for its leading zero.
            for (int mask = 10000; mask > 0; mask /= 10)
                fixture.call("OnCustomCommand", 130 + moved / mask % 10);
            fixture.call("OnCustomCommand", 129);
            // After 129 the listener answers on moved, and the old port refuses connections.
            using (AgentClient client = new AgentClient(moved))
                Assert.Single(client.status().xpanders);
            Assert.Throws<SocketException>(() => new AgentClient(fixture.port));
            // 140: back to the port in config.xml.
            fixture.call("OnCustomCommand", 140);
            using (AgentClient client = new AgentClient(fixture.port))
                Assert.Single(client.status().xpanders);
        }

        [Fact]
        public void errorsAreAnsweredAndTheConnectionStillServes()
        {
            using (AgentClient client = new AgentClient(fixture.port))
            {
                byte[] payload;
                // 99 is no known command, yet the answer still has a full header, so the
                // connection stays in step.
                Assert.Equal((byte)Agent.answer.unknownCommand, client.ask(out payload, 99));
                // A fan command for chassis index 1, where only index 0 exists.
                Assert.Equal((byte)Agent.answer.badIndex, client.ask(out payload, 2, 1, 0));
                Assert.Single(client.status().xpanders);
            }
            // A client that closes in the middle of a command.
            using (AgentClient client = new AgentClient(fixture.port))
                client.stream.Write(new byte[] { 2, 0 }, 0, 2);
            using (AgentClient client = new AgentClient(fixture.port))
                Assert.Single(client.status().xpanders);
        }
    }

    /// <summary>
    /// Kept out of AgentTests because killing the child would change the shared fixture. This test
    /// makes its own fixture and disposes it in finally.
    /// </summary>
    public class AgentChildTests
    {
        [Fact]
        public void statusIsServedWhenTheChildIsNotReachable()
        {
            AgentFixture fixture = new AgentFixture();
            try
            {
                ((System.Diagnostics.Process)typeof(Agent).GetField("child", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fixture.agent)).Kill();
                // Polls until a cycle has noticed the child is gone and the status carries an
                // empty CUDA record.
                AgentFixture.waitFor(() => { using (AgentClient c = new AgentClient(fixture.port)) return c.status().cudaRecord.Length == 0; });
                using (AgentClient client = new AgentClient(fixture.port))
                {
                    Status s = client.status();
                    Assert.Equal((byte)Cuda.status.UNKNOWN, s.cuda);
                    Assert.Equal(0xA09100u, s.xpanders.Single().board);
                    byte[] payload;
                    // With no child, the bandwidth command answers failed while status keeps
                    // working.
                    Assert.Equal((byte)Agent.answer.failed, client.ask(out payload, 3));
                }
            }
            finally
            {
                fixture.Dispose();
            }
        }
    }
}
