/*
 * Finds the CUDA devices on the machine, records their properties, measures each one's host-device
 * bandwidth on a background thread, and packs everything into a byte array. scan fills and trims
 * the shared cudaDevices list from driver queries and can start one bandwidth test per call,
 * choosing the device through testNumber. bwtest starts a thread that runs bwtThread, which pins
 * itself to a processor chosen by the device's PCI bus and stores bwt results in the device's
 * record. The Processors setter must run before tests so the affinity masks exist, and scan must
 * run before serialize so the list is filled. Being MarshalByRefObject, the class can be reached
 * through remoting.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;

using GASS.CUDA;
using GASS.CUDA.Types;

namespace com.ixleria.allerel {
    class Cuda : MarshalByRefObject  {
        /// <summary>
        /// Written at the start of the serialized array; DEVICE_SIGNATURE plus the device number
        /// starts each device's block.
        /// </summary>
        const ushort SIGNATURE        = 0x0CDA;
        const ushort DEVICE_SIGNATURE = 0xCDA0;
        internal enum status : byte { UNKNOWN, GOOD, DLL_NOT_FOUND, NO_CUDA_DEVICES, DISABLED };

        /// <summary>
        /// One record per driver device index. Records are reused across scans, so results and the
        /// running test thread survive a rescan.
        /// </summary>
        private class CudaDevice {
            internal int    number;
            internal Device device;
            internal int    multiProcessorCount;
            /// <summary>
            /// Host-to-device MB/s from the last stored test; stays 0 until a test returns a
            /// nonzero rate.
            /// </summary>
            internal int    bwtResult;
            internal int    bwtResultReverse;
            internal Thread bwtThread;
            internal int    bus;
            internal int    slot;
            internal int    tccDriver;
            internal int    eccEnabled;
            /// <summary>
            /// Device memory in KiB, set from the byte count in scan.
            /// </summary>
            internal uint   totalMemory;

            internal CudaDevice(int number) {
                this.number = number;
            }
        }

        /// <summary>
        /// Attribute numbers cast to CUDeviceAttribute in scan; the obsolete names share values
        /// with the names that replace them.
        /// </summary>
        enum DeviceAttribute {
	        MaxThreadsPerBlock = 1,
	        MaxBlockDimX = 2,
	        MaxBlockDimY = 3,
	        MaxBlockDimZ = 4,
	        MaxGridDimX = 5,
	        MaxGridDimY = 6,
	        MaxGridDimZ = 7,
	        MaxSharedMemoryPerBlock = 8,
	        [Obsolete ("Use MaxSharedMemoryPerBlock") ]
	        SharedMemoryPerBlock = 8,
	        TotalConstantMemory = 9,
	        WarpSize = 10,
	        MaxPitch = 11,
	        [Obsolete ("Use MaxRegistersPerBlock") ]
	        RegistersPerBlock = 12,
	        MaxRegistersPerBlock = 12,
	        ClockRate = 13,
	        TextureAlignment = 14,
	        GPUOverlap = 15,
	        MultiProcessorCount = 16,
	        KernelExecTimeout = 17,
	        Integrated = 18,
	        CanMapHostMemory = 19,
	        ComputeMode = 20,
	        MaximumTexture1DWidth = 21,
	        MaximumTexture2DWidth = 22,
	        MaximumTexture2DHeight = 23,
	        MaximumTexture3DWidth = 24,
	        MaximumTexture3DHeight = 25,
	        MaximumTexture3DDepth = 26,
	        MaximumTexture2DArrayWidth = 27,
	        MaximumTexture2DArrayHeight = 28,
	        MaximumTexture2DArrayNumSlices = 29,
            SurfaceAlignment = 30,
            ConcurrentKernels = 31,
            ECCEnabled = 32,
            PCIBusId = 33,
            PCIDeviceId = 34,
            TCCDriver = 35
        }


        /// <summary>
        /// Test harness: scans with two processors, starts a test on device index 1 and prints
        /// results after two seconds. The second bwtest call returns at once if the first thread is
        /// still alive, and a test not finished by then prints 0.
        /// </summary>
        static void Main(string[] args) {

            Cuda cuda = new Cuda();
            cuda.Processors = 2;
            cuda.scan();

            int deviceNumber = 1;
            if (deviceNumber >= cuda.cudaDevices.Count) {
                Console.WriteLine("device number " + deviceNumber + " exceeds cuda device count "+  cuda.cudaDevices.Count);
                return;
            }
            cuda.bwtest(deviceNumber);
            cuda.bwtest(deviceNumber);

            Console.WriteLine("Starting bandwidth test on "+ cuda.cudaDevices[deviceNumber].device.Name+" . . .");
            Thread.Sleep(2000);

            Console.WriteLine("Host to Device = "+ cuda.cudaDevices[deviceNumber].bwtResult +" MB/s");
            Console.WriteLine("Device to Host = "+ cuda.cudaDevices[deviceNumber].bwtResultReverse +" MB/s");

            Console.WriteLine("Press any key to stop program");
            Console.Read();
        }

        // cuDeviceTotalMem not supported in GASS.CUDA
        [DllImport("nvcuda.dll", EntryPoint = "cuDeviceTotalMem_v2")]
        internal static extern CUResult cuDeviceTotalMem(ref ulong bytes, CUdevice dev);

        /// <summary>
        /// Driver entry point declared here directly.
        /// </summary>
        [DllImport("nvcuda.dll", EntryPoint = "cuCtxGetCurrent")]
        internal static extern CUResult cuCtxGetCurrent(ref CUcontext pctx);

        /// <summary>
        /// OS id of the calling thread, used in bwtThread to find its ProcessThread for the
        /// affinity setting.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern int GetCurrentThreadId();


        /// <summary>
        /// Called with pid 0, which on Linux means the calling thread.
        /// </summary>
        [DllImport("libc")]
        private static extern int sched_setaffinity(int pid, IntPtr cpusetsize, ref ulong cpuset);

        /// <summary>
        /// One CPU mask per physical processor, bit i standing for logical CPU i; the Processors
        /// setter fills them.
        /// </summary>
        ulong affinityMask1;
        ulong affinityMask2;
        ulong affinityMask3;
        ulong affinityMask4;

        public int  Processors {
            set {
                processors     = value;
                int numCpu     = Environment.ProcessorCount;
                // Integer division: 12 CPUs and 2 processors give 6 cores each; a value of 0
                // throws DivideByZeroException.
                coresPerCPU    = numCpu / processors;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                    // On Windows, processors are assumed to hold consecutive CPU numbers: with 16
                    // CPUs and 2 processors, mask1 = 0xFF, mask2 = 0xFF00, mask3 = 0xFF0000 and
                    // mask4 = 0xFF000000.
                    for (int i=0; i<coresPerCPU; i++) affinityMask1 |= (1UL << i);
                    affinityMask2 = affinityMask1 << coresPerCPU;
                    affinityMask3 = affinityMask2 << coresPerCPU;
                    affinityMask4 = affinityMask3 << coresPerCPU;
                }       
                else if (Environment.OSVersion.Platform == PlatformID.Unix) {
                    // On Linux, each output line stands for one logical CPU in order. Its last
                    // character puts bit i into the matching mask; e.g. lines ending 0,0,1,1 give
                    // mask1 = 0b0011 and mask2 = 0b1100. Lines ending in anything else set no bit.
                    string info   = cvAgentLinux.exec("grep \"physical id\" /proc/cpuinfo");
                    string[] cpus = info.Split('\n');
                    for (int i=0; i<cpus.Length; i++) {
                        if      (cpus[i].EndsWith("0")) affinityMask1 |= (1UL << i);
                        else if (cpus[i].EndsWith("1")) affinityMask2 |= (1UL << i);
                        else if (cpus[i].EndsWith("2")) affinityMask3 |= (1UL << i);
                        else if (cpus[i].EndsWith("3")) affinityMask4 |= (1UL << i);
                    }
                }
            }
        }

        public status          cudaStatus;
        public int             driverVersion;
        public int             runtimeVersion;

        /// <summary>
        /// Index in this list equals the driver's device number, as scan writes entry i from device
        /// i.
        /// </summary>
        List<CudaDevice>       cudaDevices = new List<CudaDevice>();
        /// <summary>
        /// Replaced in serialize; index is the write cursor shared with the put helpers.
        /// </summary>
        byte[]                 buffer = new byte[0x2200];
        int                    index;

        /// <summary>
        /// Device index scan will test next. Any value at or above the device count stops scan from
        /// starting tests; bwtestStart resets it to 0.
        /// </summary>
        int                    testNumber = 17;
        int                    coresPerCPU = 1;
        int                    processors = 1;

        /// <summary>
        /// Passed to bwt as nonstop, so threads started while it is set copy until interrupted.
        /// </summary>
        bool                   stressTest;

        public void scan() {
            // Nothing in this class clears DISABLED, so a slow driver start ends scanning for
            // good.
            if (cudaStatus == status.DISABLED) return;
            cudaStatus = status.UNKNOWN;

            try {
                CUResult res = CUDADriver.cuDriverGetVersion(ref driverVersion);

                // cuInit is timed; over 4000 ms disables CUDA, and e.g. 4500 ms is reported as
                // "over 4 seconds" by the integer division.
                Stopwatch initTimer = Stopwatch.StartNew();
                res = CUDADriver.cuInit(0);
                initTimer.Stop();
                // Measured on a monotonic timer, so midnight or a clock change does not skew it.
                int durationMilis = (int)initTimer.ElapsedMilliseconds;

                if (durationMilis > 4000) {
                    cvAgent.eventLog.WriteEntry("NVIDIA CUDA Initialization took too long (over "+ durationMilis/1000 +" seconds). CUDA will be disabled.", EventLogEntryType.Warning);
                    cudaStatus = status.DISABLED;
                    return;
                }

                // A failure other than NO_DEVICE leaves the status UNKNOWN.
                if (res != CUResult.SUCCESS) {
                    if (res == CUResult.NO_DEVICE) {
                        cudaStatus = status.NO_CUDA_DEVICES;
                    }
                    return;
                }

                CUDA cuda = new CUDA(true);
                
                int i=0;
                for (; i<cuda.Devices.Length; i++) {
                    Device device = cuda.Devices[i];
                    CUdevice cuDevice = device.Handle;
                    CudaDevice cudaDevice;
                    // Existing records are updated in place so their thread and results are kept.
                    if (i < cudaDevices.Count) {
                        cudaDevice = cudaDevices[i];
                    }
                    else {
                        cudaDevice = new CudaDevice(i);
                        cudaDevices.Add(cudaDevice);
                    }
                    cudaDevices[i].device = device;
                    cudaDevices[i].multiProcessorCount    = cuda.GetDeviceAttribute((CUDeviceAttribute)DeviceAttribute.MultiProcessorCount,     cuDevice);
                    cudaDevices[i].eccEnabled             = cuda.GetDeviceAttribute((CUDeviceAttribute)DeviceAttribute.ECCEnabled,              cuDevice);
                    cudaDevices[i].bus                    = cuda.GetDeviceAttribute((CUDeviceAttribute)DeviceAttribute.PCIBusId,                cuDevice);
                    cudaDevices[i].slot                   = cuda.GetDeviceAttribute((CUDeviceAttribute)DeviceAttribute.PCIDeviceId,             cuDevice);
                    cudaDevices[i].tccDriver              = cuda.GetDeviceAttribute((CUDeviceAttribute)DeviceAttribute.TCCDriver,               cuDevice);

                    ulong memory = 0;
                    cuDeviceTotalMem (ref memory, cuDevice);
                    // Bytes to KiB; e.g. 4294967296 bytes gives 4194304. The call's result is not
                    // checked, so a failed query leaves 0.
                    cudaDevices[i].totalMemory            = (uint)(memory/1024);
                }

                // i now equals the driver's device count; entries beyond it are devices no longer
                // reported and are dropped.
                while (cudaDevices.Count > i) {
                    CudaDevice cudaDevice = cudaDevices[i];
                    cudaDevices.Remove(cudaDevice);
                }

                // Tests at most one device per scan and moves on: after bwtestStart with 3
                // devices, successive scans test 0, 1 and 2, then stop at 3.
                if (testNumber < cudaDevices.Count) bwtest(testNumber++);

                // Reached only when no exception was thrown above.
                cudaStatus = status.GOOD;
            }
            catch (DllNotFoundException) {
                cudaStatus = status.DLL_NOT_FOUND;
            }
            catch (CUDAException ex) {
                // UNKNOWN is left out of the event log on purpose.
                if (ex.CUDAError != CUResult.UNKNOWN)
                  cvAgent.writeEventLogOnce("CUDA exception: "+ ex.CUDAError, EventLogEntryType.Warning);
            }
            catch (Exception ex) {
                cvAgent.writeEventLogOnce("exception in cuda: " + ex.Message, EventLogEntryType.Warning);
            }

            try {
                // Read after every scan outcome, including early returns from the try block; any
                // failure is ignored.
                CUDARuntime.cudaRuntimeGetVersion(ref runtimeVersion);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// stressTest is set before the threads start so each runs bwt in nonstop mode; devices
        /// whose thread is still alive are skipped by bwtest.
        /// </summary>
        public void stressTestStart() {
            stressTest = true;
            foreach (CudaDevice device in cudaDevices) {
                bwtest(device.number);
            }
        }

        /// <summary>
        /// Each interrupt ends a nonstop loop in bwt, which then returns 0 and stores nothing.
        /// </summary>
        public void stressTestStop() {
            if (!stressTest) return;
            stressTest = false;
            foreach (CudaDevice device in cudaDevices) {
                device.bwtThread.Interrupt();
            }
        }

        public void bwtestStart() {
            if (testNumber >= cudaDevices.Count) testNumber = 0;
        }

        public void bwtestStop() {
            testNumber = 17;
        }

        /// <summary>
        /// At most one test thread per device. The thread is a background thread, so it does not
        /// keep the process alive, and receives the device's record as its argument.
        /// </summary>
        void bwtest(int device) {
            if (device >= cudaDevices.Count) return;
            if (cudaDevices[device].bwtThread != null && cudaDevices[device].bwtThread.IsAlive) return;

            cudaDevices[device].bwtThread = new Thread(bwtThread);
            cudaDevices[device].bwtThread.IsBackground = true;
            cudaDevices[device].bwtThread.Name = "bwt"+ device;
            cudaDevices[device].bwtThread.Start(cudaDevices[device]);
        }

        /// <summary>
        /// Pins the thread to one physical processor before running bwt. Each processor gets an
        /// equal share of the PCI bus range, e.g. with 4 processors bus 130 takes mask3, and with 2
        /// processors bus 64 stays on mask1.
        /// </summary>
        void bwtThread(object cudaDevice) {
            CudaDevice device = (CudaDevice)cudaDevice;
            // Binds this managed thread to its OS thread, because the affinity below is set on the
            // OS thread; EndThreadAffinity releases it at the end.
            Thread.BeginThreadAffinity();
            ulong affinityMask = affinityMask1;
            // Checks run in order, highest bus first: with 4 processors each quarter of the buses
            // gets its own processor's mask.
            if      (processors == 2 && device.bus >= 128)                  affinityMask = affinityMask2;
            else if (processors == 4 && device.bus >= 192)                  affinityMask = affinityMask4;
            else if (processors == 4 && device.bus >= 128)                  affinityMask = affinityMask3;
            else if (processors == 4 && device.bus >=  64)                  affinityMask = affinityMask2;
                                           
            // The current OS thread is found by id among the process threads; if it is not found,
            // or setting the affinity throws, the test runs unpinned.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                int currThread = GetCurrentThreadId();
                ProcessThreadCollection threads = Process.GetCurrentProcess().Threads;
                ProcessThread thread = null;
                foreach (ProcessThread t in threads) {
                    if (t.Id == currThread) { thread = t; break; }
                }
                if (thread != null) {
                    try {
                        thread.ProcessorAffinity = (IntPtr)affinityMask;
                    }
                    catch (Exception) {}
                }
            }
            else if (Environment.OSVersion.Platform == PlatformID.Unix) {
                // Size 8 is the byte size of the ulong mask passed by reference.
                sched_setaffinity(0, new IntPtr(8), ref affinityMask);
            }

            int deviceNumber = device.number;

            int runningResults;
            if (true) {
                try {
                    // A result of 0 means interrupted or no measurement. Then nothing is stored
                    // and the reverse test is skipped, so earlier results stay.
                    runningResults = bwt.testHostToDeviceTransfer(deviceNumber, stressTest, false);
                    if (runningResults != 0) {
                        device.bwtResult = runningResults;
                        device.bwtResultReverse = bwt.testHostToDeviceTransfer(deviceNumber, stressTest, true);
                    }
                }
                catch (CUDAException ex) {
                    cvAgent.writeEventLogOnce("bwt exception on device "+ deviceNumber +": "+ ex.CUDAError + " " + ex.StackTrace, EventLogEntryType.Warning);
                }
                catch (Exception ex) {
                    cvAgent.writeEventLogOnce("bwt exception on device "+ deviceNumber +": "+ ex.Message, EventLogEntryType.Warning);
                }
                Thread.EndThreadAffinity();
            }
        }


        // serialize Cuda properties and scan results
        public byte[] serialize() {
            // Room for 0x200 bytes of header plus 0x200 per device; the array is cut to the bytes
            // written at the end. Layout in the machine's byte order: signature, device count
            // byte, driver and runtime versions as ushorts. For each device: its signature plus
            // number, the serialized name, compute capability major and minor, memory in KiB as
            // uint, multiprocessor count, both bandwidths as ushorts, then bus, slot, tccDriver
            // and eccEnabled bytes. One device with a 10-byte name gives 7 + 27 = 34 bytes.
            buffer = new byte[0x200 + cudaDevices.Count*0x200];

            index = 0;
            putUshort(SIGNATURE);
            buffer[index++] = (byte)cudaDevices.Count;
            putUshort((ushort)driverVersion);
            putUshort((ushort)runtimeVersion);

            foreach (CudaDevice device in cudaDevices) {
                putUshort((ushort)(DEVICE_SIGNATURE + device.number));

                string name = device.device.Name;
                byte[] bname = cvAgent.Packet.serializeString(name);
                int i=0;
                // Copies the name without passing the end of buffer.
                while (i < bname.Length && index < buffer.Length) {
                    buffer[index] = bname[i];  ++i;  ++index;
                }

                buffer[index++] = (byte)device.device.ComputeCapability.Major;
                buffer[index++] = (byte)device.device.ComputeCapability.Minor;
                putUint(device.totalMemory);
                buffer[index++] = (byte)device.multiProcessorCount;
                putUshort((ushort)device.bwtResult);
                putUshort((ushort)device.bwtResultReverse);
                buffer[index++] = (byte)device.bus;
                buffer[index++] = (byte)device.slot;
                buffer[index++] = (byte)device.tccDriver;
                buffer[index++] = (byte)device.eccEnabled;
            }
            Array.Resize<byte>(ref buffer, index);
            return buffer;
        }

        /// <summary>
        /// Each put helper writes the value's BitConverter bytes at index, advancing it, and stops
        /// at the end of buffer rather than throwing.
        /// </summary>
        void putInt(int value) {
            byte[] b = BitConverter.GetBytes(value);
            int i = 0;
            while (i < b.Length && index < buffer.Length) {
                buffer[index] = b[i]; ++i; ++index;
            }
        }
        void putUshort(ushort value) {
            byte[] b = BitConverter.GetBytes(value);
            int i = 0;
            while (i < b.Length && index < buffer.Length) {
                buffer[index] = b[i]; ++i; ++index;
            }
        }
        void putUint(uint value) {
            byte[] b = BitConverter.GetBytes(value);
            int i = 0;
            while (i < b.Length && index < buffer.Length) {
                buffer[index] = b[i]; ++i; ++index;
            }
        }
    }
}
