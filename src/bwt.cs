/*
 * Times bulk copies between host memory and a CUDA device and reports the rate in MB/s.
 * testHostToDeviceTransfer is called by the Cuda class's per-device threads and by Main here. It
 * times ten asynchronous copies of one static 32 MiB buffer through a static CUDA wrapper,
 * bracketed by two events, and returns the rate rounded up. In its nonstop mode it copies both
 * ways until the thread is interrupted, then returns 0. DriverVersionOftestHostToDeviceTransfer
 * times host-to-device copies through raw driver calls on device 0, logging each failure through
 * logMessage and returning 0.
 */
using System;
using System.Diagnostics;
using System.Threading;
using GASS.CUDA;
using GASS.CUDA.Types;

// CUDA Host to Device Bandwidth Test
//
// This version of the bwt uses the CUDA driver API and compiles down to a console app.

namespace com.ixleria.allerel
{
    class bwt
    {
        /// <summary>
        /// Count of copies timed per test; the bandwidth formulas multiply the buffer size by it.
        /// </summary>
        private const int MEMCOPY_ITERATIONS = 10; 
        private const int DEFAULT_SIZE = (1024 * 1024 * 32);  // 32 M
        
        /// <summary>
        /// Byte count used for the memset, every copy and the bandwidth formula in
        /// testHostToDeviceTransfer; buffer below is sized from it, so the two stay equal.
        /// </summary>
        private static uint nbytes = DEFAULT_SIZE;
        /// <summary>
        /// One static buffer, handed to both the host and the device allocation in every call of
        /// testHostToDeviceTransfer, including calls from several bwt threads started by Cuda at
        /// once.
        /// </summary>
        private static byte[] buffer = new byte[nbytes];
        /// <summary>
        /// Single static wrapper shared by every call of testHostToDeviceTransfer; each call makes
        /// and destroys its own context through it.
        /// </summary>
        private static CUDA cuda = new CUDA(0, true);

        /// <summary>
        /// Accepted as a parameter by DriverVersionOftestHostToDeviceTransfer.
        /// </summary>
        internal enum memoryMode { PINNED, PAGEABLE };
        // measure the memcopy performance of a specified GPU
        //  'device' - device# of GPU
        //  'nonstop' - loop test forever or just for a fixed number of iterations
        //  'reverse' - device to host transfer
        internal static int testHostToDeviceTransfer(int device, bool nonstop, bool reverse)
        {
            // Stays 0 when the thread is interrupted, so the method then returns 0.
            float bandwidthInMBs = 0.0f;

            // Handles start as empty values so the finally block can always reach them, even when
            // a step in the try block throws early.
            CUcontext ctx = new CUcontext();
            IntPtr hostMem = new IntPtr(); 
            CUdeviceptr deviceMem = new CUdeviceptr();
            CUevent start = new CUevent();
            CUevent stop = new CUevent();
            CUstream stream = new CUstream();

            try
            {
                // BLOCKING_SYNC makes a thread that waits on the device block rather than spin,
                // which matters when several bwt threads run at once.
                ctx = cuda.CreateContext(device, CUCtxFlags.BLOCKING_SYNC);

                hostMem = cuda.AllocateHost(buffer);
                deviceMem = cuda.Allocate(buffer);

                // Fills device memory with 0xff before the start event is recorded, so the fill is
                // not part of the measured time.
                CUDADriver.cuMemsetD8(deviceMem, 0xff, nbytes);

                start = cuda.CreateEvent();
                stop = cuda.CreateEvent();
                // Start marker; the copies queued after it are measured against the stop event
                // recorded after the loop.
                cuda.RecordEvent(start);

                // Loop forever until exception, or fixed number of iterations
                int iterations = 0;
                // Only the fixed-count branch counts iterations and breaks; the nonstop branch
                // leaves only by an exception.
                while (true)
                {
                    // nonstop mode copies host to device and back with the blocking calls, with no
                    // count, so it runs until interrupted.
                    if (nonstop)
                    {
                        // I keep this loop around to use for diagnostics
                        cuda.CopyHostToDevice(deviceMem, hostMem, nbytes);
                        cuda.CopyDeviceToHost(deviceMem, hostMem, nbytes);
                        // Gives an interrupt from Cuda.stressTestStop a point to arrive as the
                        // ThreadInterruptedException caught below.
                        Thread.Sleep(0);
                    }
                    else
                    {
                        // reverse picks the copy direction; both copies are queued on the same
                        // stream and timed by the same events.
                        if (reverse)
                            cuda.CopyDeviceToHostAsync(deviceMem, hostMem, nbytes, stream);
                        else
                            cuda.CopyHostToDeviceAsync(deviceMem, hostMem, nbytes, stream);
                        
                        iterations++;
                        // Stops after MEMCOPY_ITERATIONS (10) queued copies; iterations then feeds
                        // the bandwidth formula.
                        if (iterations >= MEMCOPY_ITERATIONS)
                            break;
                    }
                }

                // Recorded after all copies are queued; elapsed time is only read after
                // SynchronizeContext below, once the copies have finished.
                cuda.RecordEvent(stop);

                // Wait until the stop event completes
                cuda.SynchronizeContext();

                // Milliseconds between the start and stop events.
                float elapsedTimeInMS = cuda.ElapsedTime(start, stop);

                // calc bandwidth in MB/s
                bandwidthInMBs = (1000.0f * (float)(nbytes) * (float)(iterations)) / (elapsedTimeInMS * (float)(1 << 20));
            }
            catch (ThreadInterruptedException)
            {
                // An interrupted run reports 0, which Cuda.bwtThread treats as no result and does
                // not store.
                bandwidthInMBs = 0.0f;
            }
            finally
            {
                // Runs after success, interruption or any other exception; resources are released
                // in the reverse order of creation, with the context last.
                cuda.DestroyEvent(start);
                cuda.DestroyEvent(stop);
                cuda.Free(deviceMem);
                cuda.FreeHost(hostMem);
                cuda.DestroyContext(ctx);
            }
            // Rounds up to whole MB/s; e.g. 32 MiB times 10 copies in 40 ms gives
            // 1000*33554432*10/(40*1048576) = 8000, and 7999.2 would also become 8000.
            return (int) Math.Ceiling(bandwidthInMBs);
        }

        /// <summary>
        /// Times MEMCOPY_ITERATIONS blocking copies of memSize bytes from a managed array to device
        /// 0, returning MB/s as a float; every failed driver call is logged and the method returns
        /// 0.
        /// </summary>
        internal static float DriverVersionOftestHostToDeviceTransfer(uint memSize, memoryMode memMode, bool wc)
        {
            float elapsedTimeInMs = 0.0f;
            float bandwidthInMBs = 0.0f;
 
            // Initialize the driver API and get device 0
            CUdevice cuDevice = new CUdevice();
            // Always device 0.
            CUResult res = CUDADriver.cuDeviceGet(ref cuDevice, 0);
            if (res != CUResult.SUCCESS)
            {
                logMessage("unable to get CUDA device 0", res);
                return 0.0f;
            }

            // Get and set the device context
            CUcontext pctx = new CUcontext();
            // The context is created before the try block, so a failure here returns with nothing
            // to release.
            res = CUDADriver.cuCtxCreate(ref pctx, 0, cuDevice);
            if (res != CUResult.SUCCESS)
            {
                logMessage("cuCtxCreate failed", res);
                return 0.0f;
            }
			
            // Allocate events and start the timer; what is made from here on is released in the
            // finally block, whichever way the test ends.
            CUevent start = new CUevent();
            CUevent stop = new CUevent();
            CUdeviceptr deviceAddress = new CUdeviceptr();
            try
            {
                // Event creation failures return from inside the try block, so the finally block
                // still releases whatever was already made.
                res = CUDADriver.cuEventCreate(ref start, 0 /* flags */);
                if (res != CUResult.SUCCESS)
                {
                    logMessage("cuEventCreate failed", res);
                    return 0.0f;
                }

                res = CUDADriver.cuEventCreate(ref stop, 0 /* flags */);
                if (res != CUResult.SUCCESS)
                {
                    logMessage("cuEventCreate failed", res);
                    return 0.0f;
                }

                // allocate host memory
                byte[] h_idata = new byte[memSize];
                // Every later allocation, fill and copy uses this length, which equals memSize.
                uint bytes = (uint) h_idata.Length;
                deviceAddress.Pointer = (uint) cuDevice.Pointer;

                // allocate device memory
                res = CUDADriver.cuMemAlloc(ref deviceAddress, bytes);
                if (res != CUResult.SUCCESS)
                {
                    logMessage("unable to allocate memory on CUDA device 0", res);
                    return 0.0f;
                }

                res = CUDADriver.cuMemsetD8(deviceAddress, 0xff, bytes);
                if (res != CUResult.SUCCESS)
                {
                    logMessage("unable to initialize CUDA device memory", res);
                    return 0.0f;
                }

                // copy host memory to device
                CUstream stream = new CUstream();
                res = CUDADriver.cuEventRecord(start, stream);
                if (res != CUResult.SUCCESS)
                {
                    logMessage("cuEventRecord failed", res);
                    return 0.0f;
                }

                // Each cuMemcpyHtoD copies the whole array; any failed copy ends the test with 0.
                for (int i = 0; i < MEMCOPY_ITERATIONS; i++)
                {
                    res = CUDADriver.cuMemcpyHtoD(deviceAddress, h_idata, bytes);
                    if (res != CUResult.SUCCESS)
                    {
                        logMessage("copy host to device failed", res);
                        return 0.0f;
                    }
                }

                res = CUDADriver.cuEventRecord(stop, stream);
                if (res != CUResult.SUCCESS)
                {
                    logMessage("cuEventRecord failed", res);
                    return 0.0f;
                }

                // Wait until the stop event completes
                CUDADriver.cuEventSynchronize(stop);
                // Elapsed time is read only after the wait on the stop event above.
                res = CUDADriver.cuEventElapsedTime(ref elapsedTimeInMs, start, stop);
                if (res != CUResult.SUCCESS)
                {
                    logMessage("unable to determine elapsed time", res);
                    return 0.0f;
                }

                // calc bandwidth in MB/s
                bandwidthInMBs = (1000.0f * (float)(memSize) * (float)(MEMCOPY_ITERATIONS)) / (elapsedTimeInMs * (float)(1 << 20));

                // The finally block runs after this return and does not change the returned value.
                return bandwidthInMBs;
            }
            finally
            {
                // clean up memory
                res = start.Pointer == IntPtr.Zero ? CUResult.SUCCESS : CUDADriver.cuEventDestroy(start);
                if (res != CUResult.SUCCESS)
                {
                    logMessage("cuEventDestroy failed", res);
                }

                res = stop.Pointer == IntPtr.Zero ? CUResult.SUCCESS : CUDADriver.cuEventDestroy(stop);
                if (res != CUResult.SUCCESS)
                {
                    logMessage("cuEventDestroy failed", res);
                }

                // Device memory is freed before the context it lives in is destroyed below.
                res = deviceAddress.Pointer == 0 ? CUResult.SUCCESS : CUDADriver.cuMemFree(deviceAddress);
                if (res != CUResult.SUCCESS)
                {
                    logMessage("cuMemFree failed", res);
                }

                // Context destroyed last, after every event and allocation made in it.
                res = CUDADriver.cuCtxDestroy(pctx);
                if (res != CUResult.SUCCESS)
                {
                    logMessage("cuCtxDestroy failed", res);
                }
            }
        }

        /// <summary>
        /// Writes a warning of the form "bwt &lt;msg&gt;(&lt;result name&gt;)" through
        /// cvAgent.writeEventLogOnce.
        /// </summary>
        private static void logMessage(string msg, CUResult result)
        {
            cvAgent.writeEventLogOnce("bwt " + msg + "(" + result + ")", EventLogEntryType.Warning);
        }

        // simple test application
        static void Main(string[] args)
        {
            // Each pass tests device 0 host to device, then device to host, prints both and waits
            // a second. Any exception prints its details, leaves the loop and waits for Enter.
            while (true)
            {
                int runningResults;
                // runningResults needs no initial value because the catch block always breaks
                // before it is read.
                int downloadResults = 0;
                try
                {
                    runningResults = testHostToDeviceTransfer(0, false, false);
                    downloadResults = testHostToDeviceTransfer(0, false, true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("bwt exception: " + ex.Message);
                    // CUDAException also carries the driver result code, which is printed with the
                    // stack trace.
                    if (ex is CUDAException)
                    {
                        CUDAException gex = (CUDAException)ex;
                        CUResult err = gex.CUDAError;
                        Console.WriteLine(ex.StackTrace);
                        Console.WriteLine(err.ToString());
                    }
                    break;
                }
                Console.WriteLine("Bandwidth Host to Device: {0} Mb/s; Device to Host: {1} Mb/s", runningResults, downloadResults);
                Thread.Sleep(1000); // delay 1 second between tests to throttle load on CUDA
            }
            Console.ReadLine();
        }
    }
}
