/*
 * Declares the sequential, 8-byte-packed structs that marshal GPU voltage domains and their
 * voltage entries, enums for device, state, power, fan and fan-control values, a delegate that
 * takes a Win32_Process, and an empty class derived from MarshalByRefObject.
 */
using System.Runtime.InteropServices;
using System.Management;
namespace com.ixleria.allerel
{
    [System.Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    unsafe internal struct NvVoltageDomain
    {
        internal NvGPUPerfVoltageInfoDomainId domainId;
        internal uint flags;
        internal uint numVoltages;

        /// <summary>
        /// ByValArray with SizeConst 128 marshals the array as a fixed inline block of 128
        /// NvVoltage entries, so the struct's native size does not depend on numVoltages.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        internal NvVoltage[] voltages;
    }

    [System.Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    unsafe internal struct NvVoltage
    {
        internal uint flags;
        internal uint mvolt;
    }

    enum NvVenturaDevice
    {
        VENTURA_DEVICE_SYSTEM	= 0,
        VENTURA_DEVICE_CPU_0	= 1,
        VENTURA_DEVICE_GPU_0	= 2,
    }

    enum NvVenturaState
    {
        UNSUPPORTED	= 0,
        DISABLED	= 1,
        ENABLED	= 2
    }

    /// <summary>
    /// Byte-sized with the same numbers as FanStatus, so 0 means fault and 3 means unknown in both.
    /// </summary>
    enum PowerStatus : byte
    {
        fault = 0,
        good = 1,
        notImplemented = 2,
        unknown = 3
    }

    internal delegate void ProcessEventHandler(Win32_Process proc);

    /// <summary>
    /// Packed into a nibble each (gpuXpander.getFanStatus), so values stay below 16.
    /// </summary>
    enum FanStatus : byte
    {
        fault = 0,
        good = 1,
        notImplemented = 2,
        unknown = 3
    }

    enum FanControl : byte
    {
        auto = 0,
        full = 1,
        notImplemented = 2,
        unknown = 3
    }

    /// <summary>
    /// Registered by cvacs as "gemmServer"; nothing calls a member of it yet.
    /// </summary>
    class gemm : System.MarshalByRefObject
    {
    }
}
