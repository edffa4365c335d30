// A small stand-in replacement for the CUDA.NET wrapper (namespaces GASS.CUDA and
// GASS.CUDA.Types), written from what cuda.cs and bwt.cs use. Every call goes straight to the
// CUDA driver API (nvcuda.dll on Windows; the program's .config maps it to libcuda.so.1).
// Built for 64-bit processes: sizes are size_t and device pointers unsigned long long.
using System;
using System.Runtime.InteropServices;
using System.Text;

using GASS.CUDA.Types;

namespace GASS.CUDA.Types {
    // CUdevice: a device ordinal handle (C int).
    [StructLayout(LayoutKind.Sequential)]
    public struct CUdevice {
        public int Pointer;
    }

    // CUdeviceptr: a device address (C unsigned long long).
    [StructLayout(LayoutKind.Sequential)]
    public struct CUdeviceptr {
        public ulong Pointer;
    }

    // Opaque driver handles; a zero Pointer means none was made.
    [StructLayout(LayoutKind.Sequential)]
    public struct CUcontext {
        public IntPtr Pointer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CUevent {
        public IntPtr Pointer;
    }

    // A zero Pointer is the default stream.
    [StructLayout(LayoutKind.Sequential)]
    public struct CUstream {
        public IntPtr Pointer;
    }
}

namespace GASS.CUDA {
    // CUresult values, numbered as in cuda.h.
    public enum CUResult {
        SUCCESS = 0,
        INVALID_VALUE = 1,
        OUT_OF_MEMORY = 2,
        NOT_INITIALIZED = 3,
        DEINITIALIZED = 4,
        STUB_LIBRARY = 34,
        NO_DEVICE = 100,
        INVALID_DEVICE = 101,
        INVALID_IMAGE = 200,
        INVALID_CONTEXT = 201,
        CONTEXT_ALREADY_CURRENT = 202,
        INVALID_HANDLE = 400,
        NOT_FOUND = 500,
        NOT_READY = 600,
        ILLEGAL_ADDRESS = 700,
        LAUNCH_FAILED = 719,
        NOT_PERMITTED = 800,
        NOT_SUPPORTED = 801,
        UNKNOWN = 999
    }

    // CUctx_flags values, numbered as in cuda.h.
    public enum CUCtxFlags {
        SCHED_AUTO = 0,
        SCHED_SPIN = 1,
        SCHED_YIELD = 2,
        BLOCKING_SYNC = 4,
        MAP_HOST = 8,
        LMEM_RESIZE_TO_MAX = 0x10
    }

    // CUdevice_attribute values, numbered as in cuda.h.
    public enum CUDeviceAttribute {
        MAX_THREADS_PER_BLOCK = 1,
        MAX_BLOCK_DIM_X = 2,
        MAX_BLOCK_DIM_Y = 3,
        MAX_BLOCK_DIM_Z = 4,
        MAX_GRID_DIM_X = 5,
        MAX_GRID_DIM_Y = 6,
        MAX_GRID_DIM_Z = 7,
        MAX_SHARED_MEMORY_PER_BLOCK = 8,
        TOTAL_CONSTANT_MEMORY = 9,
        WARP_SIZE = 10,
        MAX_PITCH = 11,
        MAX_REGISTERS_PER_BLOCK = 12,
        CLOCK_RATE = 13,
        TEXTURE_ALIGNMENT = 14,
        GPU_OVERLAP = 15,
        MULTIPROCESSOR_COUNT = 16,
        KERNEL_EXEC_TIMEOUT = 17,
        INTEGRATED = 18,
        CAN_MAP_HOST_MEMORY = 19,
        COMPUTE_MODE = 20,
        MAXIMUM_TEXTURE1D_WIDTH = 21,
        MAXIMUM_TEXTURE2D_WIDTH = 22,
        MAXIMUM_TEXTURE2D_HEIGHT = 23,
        MAXIMUM_TEXTURE3D_WIDTH = 24,
        MAXIMUM_TEXTURE3D_HEIGHT = 25,
        MAXIMUM_TEXTURE3D_DEPTH = 26,
        MAXIMUM_TEXTURE2D_ARRAY_WIDTH = 27,
        MAXIMUM_TEXTURE2D_ARRAY_HEIGHT = 28,
        MAXIMUM_TEXTURE2D_ARRAY_NUMSLICES = 29,
        SURFACE_ALIGNMENT = 30,
        CONCURRENT_KERNELS = 31,
        ECC_ENABLED = 32,
        PCI_BUS_ID = 33,
        PCI_DEVICE_ID = 34,
        TCC_DRIVER = 35,
        COMPUTE_CAPABILITY_MAJOR = 75,
        COMPUTE_CAPABILITY_MINOR = 76
    }

    // A driver call that did not return SUCCESS.
    public class CUDAException : Exception {
        public CUResult CUDAError { get; private set; }

        public CUDAException(CUResult error)
            : base("CUDA driver error " + error + " (" + (int)error + ")") {
            CUDAError = error;
        }
    }

    // One CUDA device as the driver reports it.
    public class Device {
        public string   Name              { get; private set; }
        public CUdevice Handle            { get; private set; }
        public Version  ComputeCapability { get; private set; }

        internal Device(string name, CUdevice handle, Version computeCapability) {
            Name = name;
            Handle = handle;
            ComputeCapability = computeCapability;
        }
    }

    // The driver API entry points, with the C types of cuda.h (size_t = UIntPtr,
    // CUdeviceptr = ulong, CUdevice = int, handles = IntPtr).
    static class Native {
        const string dll = "nvcuda.dll";

        [DllImport(dll)] internal static extern CUResult cuInit(uint flags);
        [DllImport(dll)] internal static extern CUResult cuDriverGetVersion(ref int driverVersion);
        [DllImport(dll)] internal static extern CUResult cuDeviceGetCount(out int count);
        [DllImport(dll)] internal static extern CUResult cuDeviceGet(ref int device, int ordinal);
        [DllImport(dll)] internal static extern CUResult cuDeviceGetName(byte[] name, int len, int dev);
        [DllImport(dll)] internal static extern CUResult cuDeviceGetAttribute(out int pi, int attrib, int dev);
        [DllImport(dll)] internal static extern CUResult cuCtxCreate_v2(ref IntPtr pctx, uint flags, int dev);
        [DllImport(dll)] internal static extern CUResult cuCtxDestroy_v2(IntPtr ctx);
        [DllImport(dll)] internal static extern CUResult cuCtxSynchronize();
        [DllImport(dll)] internal static extern CUResult cuMemAlloc_v2(ref ulong dptr, UIntPtr bytesize);
        [DllImport(dll)] internal static extern CUResult cuMemFree_v2(ulong dptr);
        [DllImport(dll)] internal static extern CUResult cuMemAllocHost_v2(out IntPtr pp, UIntPtr bytesize);
        [DllImport(dll)] internal static extern CUResult cuMemFreeHost(IntPtr p);
        [DllImport(dll)] internal static extern CUResult cuMemsetD8_v2(ulong dstDevice, byte uc, UIntPtr n);
        [DllImport(dll)] internal static extern CUResult cuMemcpyHtoD_v2(ulong dstDevice, IntPtr srcHost, UIntPtr byteCount);
        [DllImport(dll)] internal static extern CUResult cuMemcpyHtoD_v2(ulong dstDevice, byte[] srcHost, UIntPtr byteCount);
        [DllImport(dll)] internal static extern CUResult cuMemcpyDtoH_v2(IntPtr dstHost, ulong srcDevice, UIntPtr byteCount);
        [DllImport(dll)] internal static extern CUResult cuMemcpyHtoDAsync_v2(ulong dstDevice, IntPtr srcHost, UIntPtr byteCount, IntPtr hStream);
        [DllImport(dll)] internal static extern CUResult cuMemcpyDtoHAsync_v2(IntPtr dstHost, ulong srcDevice, UIntPtr byteCount, IntPtr hStream);
        [DllImport(dll)] internal static extern CUResult cuEventCreate(ref IntPtr phEvent, uint flags);
        [DllImport(dll)] internal static extern CUResult cuEventRecord(IntPtr hEvent, IntPtr hStream);
        [DllImport(dll)] internal static extern CUResult cuEventSynchronize(IntPtr hEvent);
        [DllImport(dll)] internal static extern CUResult cuEventElapsedTime(ref float pMilliseconds, IntPtr hStart, IntPtr hEnd);
        [DllImport(dll)] internal static extern CUResult cuEventDestroy_v2(IntPtr hEvent);
    }

    // Driver calls that hand back the CUresult instead of throwing.
    public static class CUDADriver {
        public static CUResult cuDriverGetVersion(ref int driverVersion) {
            return Native.cuDriverGetVersion(ref driverVersion);
        }

        public static CUResult cuInit(uint flags) {
            return Native.cuInit(flags);
        }

        public static CUResult cuDeviceGet(ref CUdevice device, int ordinal) {
            return Native.cuDeviceGet(ref device.Pointer, ordinal);
        }

        public static CUResult cuCtxCreate(ref CUcontext pctx, uint flags, CUdevice dev) {
            return Native.cuCtxCreate_v2(ref pctx.Pointer, flags, dev.Pointer);
        }

        public static CUResult cuCtxDestroy(CUcontext ctx) {
            return Native.cuCtxDestroy_v2(ctx.Pointer);
        }

        public static CUResult cuEventCreate(ref CUevent phEvent, uint flags) {
            return Native.cuEventCreate(ref phEvent.Pointer, flags);
        }

        public static CUResult cuEventRecord(CUevent hEvent, CUstream hStream) {
            return Native.cuEventRecord(hEvent.Pointer, hStream.Pointer);
        }

        public static CUResult cuEventSynchronize(CUevent hEvent) {
            return Native.cuEventSynchronize(hEvent.Pointer);
        }

        public static CUResult cuEventElapsedTime(ref float pMilliseconds, CUevent hStart, CUevent hEnd) {
            return Native.cuEventElapsedTime(ref pMilliseconds, hStart.Pointer, hEnd.Pointer);
        }

        public static CUResult cuEventDestroy(CUevent hEvent) {
            return Native.cuEventDestroy_v2(hEvent.Pointer);
        }

        public static CUResult cuMemAlloc(ref CUdeviceptr dptr, uint bytesize) {
            return Native.cuMemAlloc_v2(ref dptr.Pointer, new UIntPtr(bytesize));
        }

        public static CUResult cuMemFree(CUdeviceptr dptr) {
            return Native.cuMemFree_v2(dptr.Pointer);
        }

        public static CUResult cuMemsetD8(CUdeviceptr dstDevice, byte uc, uint n) {
            return Native.cuMemsetD8_v2(dstDevice.Pointer, uc, new UIntPtr(n));
        }

        public static CUResult cuMemcpyHtoD(CUdeviceptr dstDevice, byte[] srcHost, uint byteCount) {
            // The driver would read past the end of a short array.
            if (srcHost == null || byteCount > (uint)srcHost.Length) return CUResult.INVALID_VALUE;
            return Native.cuMemcpyHtoD_v2(dstDevice.Pointer, srcHost, new UIntPtr(byteCount));
        }
    }

    // The CUDA runtime's version query (cudart); the caller ignores its cudaError_t.
    public static class CUDARuntime {
        [DllImport("cudart")]
        public static extern int cudaRuntimeGetVersion(ref int runtimeVersion);
    }

    // Driver calls that throw CUDAException instead of returning a CUresult.
    public class CUDA {
        Device[] devices;
        bool initialize;

        public CUDA(bool initialize) {
            if (initialize) Check(Native.cuInit(0));
        }

        // Makes no context (callers make their own with CreateContext) and calls no driver
        // function: bwt keeps one in a static field, so a missing driver or device is reported
        // by the first CreateContext, which initializes the driver.
        public CUDA(int ordinal, bool initialize) {
            this.initialize = initialize;
        }

        // Read from the driver on first use, then kept for this object.
        public Device[] Devices {
            get {
                if (devices == null) devices = GetDevices();
                return devices;
            }
        }

        static Device[] GetDevices() {
            int count;
            Check(Native.cuDeviceGetCount(out count));
            Device[] list = new Device[count];
            for (int i = 0; i < count; i++) {
                CUdevice handle = new CUdevice();
                Check(Native.cuDeviceGet(ref handle.Pointer, i));

                byte[] name = new byte[256];
                Check(Native.cuDeviceGetName(name, name.Length, handle.Pointer));
                int length = Array.IndexOf(name, (byte)0);
                if (length < 0) length = name.Length;

                int major = GetAttribute(CUDeviceAttribute.COMPUTE_CAPABILITY_MAJOR, handle);
                int minor = GetAttribute(CUDeviceAttribute.COMPUTE_CAPABILITY_MINOR, handle);
                list[i] = new Device(Encoding.UTF8.GetString(name, 0, length), handle, new Version(major, minor));
            }
            return list;
        }

        public int GetDeviceAttribute(CUDeviceAttribute attrib, CUdevice dev) {
            return GetAttribute(attrib, dev);
        }

        static int GetAttribute(CUDeviceAttribute attrib, CUdevice dev) {
            int value;
            Check(Native.cuDeviceGetAttribute(out value, (int)attrib, dev.Pointer));
            return value;
        }

        // The new context becomes current on the calling thread.
        public CUcontext CreateContext(int ordinal, CUCtxFlags flags) {
            if (initialize) Check(Native.cuInit(0));
            CUdevice device = new CUdevice();
            Check(Native.cuDeviceGet(ref device.Pointer, ordinal));
            CUcontext ctx = new CUcontext();
            Check(Native.cuCtxCreate_v2(ref ctx.Pointer, (uint)flags, device.Pointer));
            return ctx;
        }

        // Pinned host memory of the array's length; the array's contents are not copied.
        public IntPtr AllocateHost(byte[] array) {
            IntPtr p;
            Check(Native.cuMemAllocHost_v2(out p, new UIntPtr((uint)array.Length)));
            return p;
        }

        // Device memory of the array's length; the array's contents are not copied.
        public CUdeviceptr Allocate(byte[] array) {
            CUdeviceptr dptr = new CUdeviceptr();
            Check(Native.cuMemAlloc_v2(ref dptr.Pointer, new UIntPtr((uint)array.Length)));
            return dptr;
        }

        public CUevent CreateEvent() {
            CUevent e = new CUevent();
            Check(Native.cuEventCreate(ref e.Pointer, 0));
            return e;
        }

        // Recorded on the default stream.
        public void RecordEvent(CUevent e) {
            Check(Native.cuEventRecord(e.Pointer, IntPtr.Zero));
        }

        public void CopyHostToDevice(CUdeviceptr dst, IntPtr src, uint bytes) {
            Check(Native.cuMemcpyHtoD_v2(dst.Pointer, src, new UIntPtr(bytes)));
        }

        public void CopyDeviceToHost(CUdeviceptr src, IntPtr dst, uint bytes) {
            Check(Native.cuMemcpyDtoH_v2(dst, src.Pointer, new UIntPtr(bytes)));
        }

        public void CopyHostToDeviceAsync(CUdeviceptr dst, IntPtr src, uint bytes, CUstream stream) {
            Check(Native.cuMemcpyHtoDAsync_v2(dst.Pointer, src, new UIntPtr(bytes), stream.Pointer));
        }

        public void CopyDeviceToHostAsync(CUdeviceptr src, IntPtr dst, uint bytes, CUstream stream) {
            Check(Native.cuMemcpyDtoHAsync_v2(dst, src.Pointer, new UIntPtr(bytes), stream.Pointer));
        }

        public void SynchronizeContext() {
            Check(Native.cuCtxSynchronize());
        }

        // Milliseconds between the two events; waits for the stop event first.
        public float ElapsedTime(CUevent start, CUevent stop) {
            Check(Native.cuEventSynchronize(stop.Pointer));
            float ms = 0;
            Check(Native.cuEventElapsedTime(ref ms, start.Pointer, stop.Pointer));
            return ms;
        }

        // The release calls skip a zero handle: bwt's cleanup runs them for handles that
        // were never made when an earlier step failed.
        public void DestroyEvent(CUevent e) {
            if (e.Pointer != IntPtr.Zero) Check(Native.cuEventDestroy_v2(e.Pointer));
        }

        public void Free(CUdeviceptr dptr) {
            if (dptr.Pointer != 0) Check(Native.cuMemFree_v2(dptr.Pointer));
        }

        public void FreeHost(IntPtr p) {
            if (p != IntPtr.Zero) Check(Native.cuMemFreeHost(p));
        }

        public void DestroyContext(CUcontext ctx) {
            if (ctx.Pointer != IntPtr.Zero) Check(Native.cuCtxDestroy_v2(ctx.Pointer));
        }

        static void Check(CUResult result) {
            if (result != CUResult.SUCCESS) throw new CUDAException(result);
        }
    }
}
