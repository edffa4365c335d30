using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using com.ixleria.allerel;

namespace com.ixleria.allerel
{
    /// <summary>
    /// Contains information about the AMD adapter specific for Windows OS.
    /// </summary>
    struct ADLAdapterInfoWindows
    {
        /// <summary>
        /// Field order and the ADL_MAX_PATH string widths must match the native record, because
        /// these values are marshalled straight out of the buffer that ADL fills.
        /// </summary>
        internal int Size;
        internal int AdapterIndex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AtiAdapterScanner.ADL_MAX_PATH)]
        internal string UDID;
        internal int BusNumber;
        internal int DriverNumber;
        internal int FunctionNumber;
        internal int VendorID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AtiAdapterScanner.ADL_MAX_PATH)]
        internal string AdapterName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AtiAdapterScanner.ADL_MAX_PATH)]
        internal string DisplayName;
        internal int Present;
        internal int Exist;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AtiAdapterScanner.ADL_MAX_PATH)]
        internal string DriverPath;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AtiAdapterScanner.ADL_MAX_PATH)]
        internal string DriverPathExt;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AtiAdapterScanner.ADL_MAX_PATH)]
        internal string PNPString;

        internal int OSDisplayIndex;

        public override string ToString()
        {
            // Only identifying fields go into the text; driver paths and the PNP string are left
            // out.
            object[] o = { " Size=", Size, " AdapterIndex=", AdapterIndex, " UDID=", UDID,
                    " BusNumber=", BusNumber.ToString("X"), " FunctionNumber=", FunctionNumber,
                    " VendorID=", VendorID.ToString("X4"), " AdapterName=", AdapterName, " DisplayName=", DisplayName };
            return String.Concat(o);
        }
    }

    /// <summary>
    /// Contains information about the AMD adapter specific for Linux OS.
    /// </summary>
    struct ADLAdapterInfoLinux
    {
        /// <summary>
        /// The first nine fields match the Windows record, but the layout differs from Present
        /// onward, so the two platforms cannot share one type.
        /// </summary>
        internal int Size;
        internal int AdapterIndex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AtiAdapterScanner.ADL_MAX_PATH)]
        internal string UDID;
        internal int BusNumber;
        internal int DriverNumber;
        internal int FunctionNumber;
        internal int VendorID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AtiAdapterScanner.ADL_MAX_PATH)]
        internal string AdapterName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AtiAdapterScanner.ADL_MAX_PATH)]
        internal string DisplayName;
        internal int Present;
        internal int XScreenNum;
        internal int DrvIndex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AtiAdapterScanner.ADL_MAX_PATH)]
        internal string XScreenConfigName;

        public override string ToString()
        {
            object[] o = { " Size=", Size, " AdapterIndex=", AdapterIndex, " UDID=", UDID,
                    " BusNumber=", BusNumber.ToString("X"), " FunctionNumber=", FunctionNumber,
                    " VendorID=", VendorID.ToString("X4"), " AdapterName=", AdapterName, " DisplayName=", DisplayName };
            return String.Concat(o);
        }
    }

    /// <summary>
    /// detects AMD adapters through the AMD Display Library and reads their sensor data.
    /// </summary>
    class AtiAdapterScanner : MarshalByRefObject
    {
        #region Internal Fields

        // constants from ADL SDK
        internal const int PCI_VENDOR_ID_WINDOWS = 1002;
        internal const int PCI_VENDOR_ID_LINUX = 0x1002;
        /// <summary>
        /// This is the width of every fixed-size string in the adapter records, so changing it
        /// shifts every later field in the marshalled layout.
        /// </summary>
        internal const int ADL_MAX_PATH = 256;
        internal const int ADL_MAX_ADAPTERS = 40;

        /// <summary>
        /// The AMD Display library wrapper function to allocate memory.
        /// </summary>
        /// <param name="size">Memory size to be allocated</param>
        /// <returns>The pointer to the allocated variable</returns>
        private static IntPtr ADL_Main_Memory_Alloc_(int size)
        {
            // ADL calls this to allocate memory it hands back. The block comes from the COM task
            // allocator, so it must be released with Marshal.FreeCoTaskMem.
            IntPtr result = Marshal.AllocCoTaskMem(size);
            return result;
        }

        // delegate of ADL memory allocation callback function
        internal static ADL_Main_Memory_Alloc ADL_Main_Memory_Alloc = new ADL_Main_Memory_Alloc(ADL_Main_Memory_Alloc_);

        /// <summary>
        /// Resolved lazily and only once. The _Check flag stops a missing export from being probed
        /// again, so the getter keeps returning null when the driver lacks the function. This
        /// pattern repeats for every getter below, and callers must test for null before invoking.
        /// </summary>
        internal static ADL_Main_Control_Create ADL_Main_Control_Create {
            get {
                if (ADL_Main_Control_Create_Check == false && ADL_Main_Control_Create_ == null)
                {
                    ADL_Main_Control_Create_Check = true;
                    if (ADLCheckLibrary.IsFunctionValid("ADL_Main_Control_Create")) {
                        ADL_Main_Control_Create_ = new ADL_Main_Control_Create(ADLImport.ADL_Main_Control_Create);
                    }
                }
                return ADL_Main_Control_Create_;
            }
        }
        internal static ADL_Main_Control_Destroy ADL_Main_Control_Destroy {
            get {
                if (ADL_Main_Control_Destroy_Check == false && ADL_Main_Control_Destroy_ == null)
                {
                    ADL_Main_Control_Destroy_Check = true;
                    if (ADLCheckLibrary.IsFunctionValid("ADL_Main_Control_Destroy")) {
                        ADL_Main_Control_Destroy_ = new ADL_Main_Control_Destroy(ADLImport.ADL_Main_Control_Destroy);
                    }
                }
                return ADL_Main_Control_Destroy_;
            }
        }
        internal static ADL_Adapter_NumberOfAdapters_Get ADL_Adapter_NumberOfAdapters_Get {
            get {
                if (ADL_Adapter_NumberOfAdapters_Get_Check == false && ADL_Adapter_NumberOfAdapters_Get_ == null)
                {
                    ADL_Adapter_NumberOfAdapters_Get_Check = true;
                    if (ADLCheckLibrary.IsFunctionValid("ADL_Adapter_NumberOfAdapters_Get")) {
                        ADL_Adapter_NumberOfAdapters_Get_ = new ADL_Adapter_NumberOfAdapters_Get(ADLImport.ADL_Adapter_NumberOfAdapters_Get);
                    }
                }
                return ADL_Adapter_NumberOfAdapters_Get_;
            }
        }
        internal static ADL_Adapter_AdapterInfo_Get ADL_Adapter_AdapterInfo_Get {
            get {
                if (ADL_Adapter_AdapterInfo_Get_Check == false && ADL_Adapter_AdapterInfo_Get_ == null)
                {
                    ADL_Adapter_AdapterInfo_Get_Check = true;
                    if (ADLCheckLibrary.IsFunctionValid("ADL_Adapter_AdapterInfo_Get")) {
                        ADL_Adapter_AdapterInfo_Get_ = new ADL_Adapter_AdapterInfo_Get(ADLImport.ADL_Adapter_AdapterInfo_Get);
                    }
                }
                return ADL_Adapter_AdapterInfo_Get_;
            }
        }
        internal static ADL_Overdrive5_CurrentActivity_Get ADL_Overdrive5_CurrentActivity_Get {
            get {
                if (ADL_Overdrive5_CurrentActivity_Get_Check == false && ADL_Overdrive5_CurrentActivity_Get_ == null)
                {
                    ADL_Overdrive5_CurrentActivity_Get_Check = true;
                    if (ADLCheckLibrary.IsFunctionValid("ADL_Overdrive5_CurrentActivity_Get")) {
                        ADL_Overdrive5_CurrentActivity_Get_ = new ADL_Overdrive5_CurrentActivity_Get(ADLImport.ADL_Overdrive5_CurrentActivity_Get);
                    }
                }
                return ADL_Overdrive5_CurrentActivity_Get_;
            }
        }
        #endregion

        #region members
        /// <summary>
        /// Static, so the state is shared by every instance: one successful init marks ADL as
        /// created for the whole process.
        /// </summary>
        static bool initialized = false;
        /// <summary>
        /// Holds the failure recorded while loading or creating ADL. scan and init return it when a
        /// needed entry point is unavailable.
        /// </summary>
        static adlReturnCode lastResult = adlReturnCode.ADL_UNKNOWN;
        /// <summary>
        /// Shared by all scanners and emptied at the start of each scan.
        /// </summary>
        static List<atiGPU> atiGPUs = new List<atiGPU>();
        static bool ADL_Main_Control_Create_Check = false;
        static ADL_Main_Control_Create ADL_Main_Control_Create_ = null;
        static ADL_Main_Control_Destroy ADL_Main_Control_Destroy_ = null;
        static bool ADL_Main_Control_Destroy_Check = false;
        static ADL_Adapter_NumberOfAdapters_Get ADL_Adapter_NumberOfAdapters_Get_ = null;
        static bool ADL_Adapter_NumberOfAdapters_Get_Check = false;
        static ADL_Adapter_AdapterInfo_Get ADL_Adapter_AdapterInfo_Get_ = null;
        static bool ADL_Adapter_AdapterInfo_Get_Check = false;
        static ADL_Overdrive5_CurrentActivity_Get ADL_Overdrive5_CurrentActivity_Get_ = null;
        static bool ADL_Overdrive5_CurrentActivity_Get_Check = false;
        #endregion

        #region ADLFanSpeedValue
        /// <summary>
        /// Sequential layout mirrors the native ADL structures, so fields must not be reordered or
        /// removed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ADLFanSpeedInfo
        {
            public int Size;
            public int Flags;
            public int MinPercent;
            public int MaxPercent;
            public int MinRPM;
            public int MaxRPM;
        }
        [StructLayout(LayoutKind.Sequential)]
        internal struct ADLFanSpeedValue
        {
            public int Size;
            public int SpeedType;
            public int FanSpeed;
            public int Flags;
        }
        #endregion
        #region ADLPMActivity

        /// <summary>
        /// Structure for holding GPU Activity information
        /// Structure contains the Activity percentage to catch the GPU Usage
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ADLPMActivity
        {
            internal int Size; ///< Size of the structure
            internal int EngineClock; ///< Returns a value of the engine clock frequency
            internal int MemoryClock; ///< Returns a value of the memory clock frequency
            internal int Vddc; ///< Returns a value of voltage
            internal int ActivityPercent; ///< The value range for the activityPercent is from 0 to 100\n The Utilization value can be used to determine the load on the graphics subsystem
            internal int CurrentPerformanceLevel; ///< Returns the current performance level
            internal int CurrentBusSpeed; ///< Returns a value of the PCIE current "transfer rate"
            internal int CurrentBusLanes; ///< Returns a value of the PCIE current number of "lanes"
            internal int MaximumBusLanes; ///< Returns a value of the PCIE Max Number of "lanes" supported
            internal int Reserved;
        }
        #endregion
        #region ADLTemperature
        [StructLayout(LayoutKind.Sequential)]
        internal struct ADLTemperature
        {
            internal int Size;
            internal int Temperature;
        }
        #endregion

        #region ADLCheckLib
        /// <summary>
        /// This helper class checks if the function is available 
        /// in current driver before calling the specified function.
        /// </summary>
        class ADLCheckLibrary
        {
            /// <summary>
            /// handle of the loaded ADL library
            /// </summary>
            private IntPtr ADLLibrary = IntPtr.Zero;

            /// <summary>
            /// Constructor to load ADL library for the deleate use
            /// </summary>
            private ADLCheckLibrary()
            {
                // Load ADL library
                try
                {
                    // This probe goes through DllImport, so a missing atiadlxx.dll shows up here
                    // as DllNotFoundException. Whenever the probe fails, ADLLibrary stays zero and
                    // every IsFunctionValid call returns false.
                    if (1 == ADLImport.ADL_Main_Control_IsFunctionValid(IntPtr.Zero, "ADL_Main_Control_Create"))
                    {
                        // Windows or Linux Case
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        {
                            // GetModuleHandle only finds a module that is already loaded; the
                            // DllImport call just above is what loads it into the process.
                            ADLLibrary = ADLImport.GetModuleHandle("atiadlxx.dll");
                        }
                        else if (Environment.OSVersion.Platform == PlatformID.Unix)
                        {
                            // RTLD_NOW resolves all symbols at load time, so a broken library
                            // fails here rather than on its first call.
                            const int RTLD_NOW = 2;
                            ADLLibrary = ADLImport.dlopen("libatiadlxx.so", RTLD_NOW);

                        }
                    }
                }
                catch (DllNotFoundException)
                {
                    // Recorded for init and scan to return; nothing is logged for this case.
                    lastResult = adlReturnCode.ATIADL_LIBRARY_MISSING;
                }
                catch (EntryPointNotFoundException)
                {
                    lastResult = adlReturnCode.ADL_ENTRYPOINT_EXCEPTION;
                }
                catch (Exception ex)
                {
                    // Other failures are only logged, and lastResult keeps its previous value.
                    cvAgent.writeEventLogOnce("Exception in ADLCheckLibrary: "+ex.Message, EventLogEntryType.Warning);
                }
            }

            // destructor of ADLCheckLibrary class
            ~ADLCheckLibrary()
            {
                // check if this program calls ADLImport.ADL_Main_Control_Create successfully
                // assume everything is alright if this condition is true
                if (IntPtr.Zero != ADLCheckLibrary_.ADLLibrary)
                {
                    // Runs on the finalizer thread and tears down ADL only if the library handle
                    // was obtained.
                    ADLImport.ADL_Main_Control_Destroy();
                }
            }

            /// <summary>
            /// Checks if the specified function is valid
            /// </summary>
            /// <param name="functionName"></param>
            /// <returns>returns true if function is valid</returns>
            internal static bool IsFunctionValid(string functionName)
            {
                // Stays false while the library handle is zero, so no entry point is reported on a
                // machine without ADL.
                bool function_is_Valid = false;

                //Calls ADL_Main_Control_IsFunctionValid function in ADL
                if ((IntPtr.Zero != ADLCheckLibrary_.ADLLibrary) && (1 == ADLImport.ADL_Main_Control_IsFunctionValid(ADLCheckLibrary_.ADLLibrary, functionName)))
                {
                    function_is_Valid = true;
                }

                return function_is_Valid;
            }
            // a deleate class object, for checking if the function 
            // is available before calling this function
            static ADLCheckLibrary ADLCheckLibrary_ = new ADLCheckLibrary();

        }
        #endregion
        #region ADLImport

        /// <summary>
        /// Provides the AMD Display Library importing functions
        /// </summary>
        static class ADLImport
        {

            #region members
            // the library name in Windows Operating System
            internal const string Atiadlxx_FileName = "atiadlxx.dll";
            // the Windows kernel library
            internal const string Kernel32_FileName = "kernel32.dll";
            // get the handle of a library under Linux
            [DllImport("libdl.so")]
            internal static extern IntPtr dlopen(string filename, int flags);
            // get the handle of a library under Windows
            [DllImport(Kernel32_FileName)]
            internal static extern IntPtr GetModuleHandle(string moduleName);
            #endregion

            #region ADL
            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL_ConsoleMode_FileDescriptor_Set(int fileDescriptor);

            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL_Main_Control_Create(ADL_Main_Memory_Alloc callback, int enumConnectedAdapters);

            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL_Main_Control_Destroy();

            [DllImport(Atiadlxx_FileName)]
            internal static extern int ADL_Main_Control_IsFunctionValid(IntPtr module, string procName);

            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL_Adapter_NumberOfAdapters_Get(ref int numAdapters);

            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL_Adapter_AdapterInfo_Get(IntPtr info, int inputSize);

            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL_Adapter_Active_Get(int adapterIndex, ref int status);

            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL_Overdrive5_CurrentActivity_Get(int adapterIndex, ref ADLPMActivity activity);

            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL_Overdrive5_Temperature_Get(int adapterIndex, int thermalControllerIndex, ref ADLTemperature temperature);

            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL_Overdrive5_FanSpeedInfo_Get(int adapterIndex, int thermalControllerIndex, ref ADLFanSpeedInfo fanSpeedInfo);

            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL_Overdrive5_FanSpeed_Get(int adapterIndex, int thermalControllerIndex, ref ADLFanSpeedValue fanSpeed);

            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL_Overdrive5_Temperature_Get(int adapterIndex, ref int temperature);
            #endregion

            #region ADL2
            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL2_Main_Control_Create(ADL_Main_Memory_Alloc callback, int enumConnectedAdapters, ref IntPtr context);

            [DllImport(Atiadlxx_FileName)]
            internal static extern adlReturnCode ADL2_Overdrive6_CurrentPower_Get(IntPtr context,int adapterIndex, ref int power); 
            #endregion

        }
        #endregion
        /// <summary>
        /// calls ADL API and stores result in an atiGPU array
        /// </summary>
        public adlReturnCode scan()
        {
            // Cleared first so that an early return leaves no adapters from an earlier scan.
            atiGPUs.Clear(); // remove previously detected GPUs
            adlReturnCode result = adlReturnCode.ADL_UNKNOWN;
            // init runs only until it first succeeds; later scans reuse the existing ADL session.
            if (!initialized)
            {
                result = init();
                if (result != adlReturnCode.ADL_OK) { return result; }
            }
            int NumberOfAdapters = 0;
            // The entry point is missing, so this returns whatever load or create failure was
            // recorded.
            if (null == ADL_Adapter_NumberOfAdapters_Get) { return lastResult; }
            ADL_Adapter_NumberOfAdapters_Get(ref NumberOfAdapters);
            // A count of zero or less is treated as success with an empty list.
            if (NumberOfAdapters <= 0) { return adlReturnCode.ADL_OK; } // not an error
            if (null == ADL_Adapter_AdapterInfo_Get) { return lastResult; }

            // retrieving the GPU factor info
            int adapterIndex;
            // The per-adapter record differs by OS, so the buffer type must match the platform.
            // Any other platform returns ADL_OK with no adapters.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                ADLAdapterInfoArrayWindows AdaptersWindows = new ADLAdapterInfoArrayWindows();
                result = getAdapterInfo(AdaptersWindows);
                if (result != adlReturnCode.ADL_OK) { return result; }

                // Reads back the array that ADL wrote into AdapterBuffer; the struct passed in
                // only supplied its size and initial contents.
                AdaptersWindows = (ADLAdapterInfoArrayWindows)Marshal.PtrToStructure(AdapterBuffer, AdaptersWindows.GetType());
                // Only entries below the reported adapter count, and within the buffer's
                // ADL_MAX_ADAPTERS records, are examined; entries from other vendors are skipped.
                for (int i = 0; i < Math.Min(NumberOfAdapters, ADL_MAX_ADAPTERS); i++)
                    if (AdaptersWindows.ADLAdapterInfo[i].VendorID == PCI_VENDOR_ID_WINDOWS)
                    {
                        atiGPUs.Add(new atiGPU(AdaptersWindows.ADLAdapterInfo[i]));
                        adapterIndex = AdaptersWindows.ADLAdapterInfo[i].AdapterIndex;
                        update(adapterIndex, atiGPUs.Count - 1);
                    }
            }
            else if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                ADLAdapterInfoArrayLinux AdaptersLinux = new ADLAdapterInfoArrayLinux();
                result = getAdapterInfo(AdaptersLinux);
                if (result != adlReturnCode.ADL_OK) return result;
                AdaptersLinux = (ADLAdapterInfoArrayLinux)Marshal.PtrToStructure(AdapterBuffer, AdaptersLinux.GetType());
                for (int i = 0; i < Math.Min(NumberOfAdapters, ADL_MAX_ADAPTERS); i++)
                    if (AdaptersLinux.ADLAdapterInfo[i].VendorID == PCI_VENDOR_ID_LINUX)
                    {
                        atiGPUs.Add(new atiGPU(AdaptersLinux.ADLAdapterInfo[i]));
                        adapterIndex = AdaptersLinux.ADLAdapterInfo[i].AdapterIndex;
                        update(adapterIndex, atiGPUs.Count - 1);
                    }
            }
            // The buffer came from AllocCoTaskMem in getAdapterInfo, so it is released with the
            // matching call.
            if (IntPtr.Zero != AdapterBuffer)
            {
                Marshal.FreeCoTaskMem(AdapterBuffer);
            }
            return adlReturnCode.ADL_OK;

        }
        IntPtr AdapterBuffer = IntPtr.Zero;
        /// <summary>
        /// Allocates an unmanaged buffer sized to the whole array type and lets ADL fill it. On
        /// success the buffer stays in AdapterBuffer for the caller to read and free; on failure it
        /// is freed here.
        /// </summary>
        private adlReturnCode getAdapterInfo(object adapterInfoArray)
        {
            int size = Marshal.SizeOf(adapterInfoArray);
            AdapterBuffer = Marshal.AllocCoTaskMem(size);
            // fDeleteOld is false because the buffer is freshly allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(adapterInfoArray, AdapterBuffer, false);
            adlReturnCode adlResult = ADL_Adapter_AdapterInfo_Get(AdapterBuffer, size);
            if (adlResult != adlReturnCode.ADL_OK)
            {
                if (IntPtr.Zero != AdapterBuffer)
                    Marshal.FreeCoTaskMem(AdapterBuffer);
            }
            return adlResult;
        }
        /// <summary>
        /// Initialize the AMD Display Library
        /// </summary>
        /// <returns>the ADL return code of the initialization</returns>
        public adlReturnCode init()
        {
            // This is null when the library or export is missing; lastResult then holds the cause
            // from loading.
            if (ADL_Main_Control_Create == null) { return lastResult; }
            // The allocation callback must outlive the ADL session, which the static delegate
            // field ensures.
            lastResult = ADL_Main_Control_Create(ADL_Main_Memory_Alloc, 1);
            if (lastResult == adlReturnCode.ADL_OK)
            {
                initialized = true;
            }
            return lastResult;
        }
        /// <summary>
        /// updates the GPU information
        /// </summary>
        /// <param name="adapterIndex"> adapter identifier</param>
        /// <param name="i">  position in GPU array.</param>
        void update(int adapterIndex, int i)
        {
            // Each reading stores its own ADL status next to its value, so consumers can tell
            // which readings succeeded.
            ADLPMActivity activity = new ADLPMActivity();
            adlReturnCode result = ADL_Overdrive5_CurrentActivity_Get(adapterIndex, ref activity);
            atiGPUs[i].activity.activityPercent = activity.ActivityPercent;
            atiGPUs[i].activity.engineClock = activity.EngineClock;
            atiGPUs[i].activity.status = result;

            ADLTemperature temperature = new ADLTemperature();
            result = ADLImport.ADL_Overdrive5_Temperature_Get(adapterIndex, 0, ref temperature);
            // Divided by 1000 with truncation, so for example 65500 becomes 65. The result must
            // fit in the single byte it gets in serialize.
            atiGPUs[i].temperatureSensor.temp = temperature.Temperature / 1000;
            atiGPUs[i].temperatureSensor.status = result;

            ADLFanSpeedInfo fanSpeedInfo = new ADLFanSpeedInfo();
            result = ADLImport.ADL_Overdrive5_FanSpeedInfo_Get(adapterIndex, 0, ref fanSpeedInfo);

            ADLFanSpeedValue fanSpeedValue = new ADLFanSpeedValue();
            fanSpeedValue.SpeedType = 1; // ADL_DL_FANCTRL_SPEED_TYPE_PERCENT
            result = ADLImport.ADL_Overdrive5_FanSpeed_Get(adapterIndex, 0, ref fanSpeedValue);
            atiGPUs[i].fanSpeed.speed = fanSpeedValue.FanSpeed;
            atiGPUs[i].fanSpeed.status = result;

            ADLTemperature temp = new ADLTemperature();
            result = ADLImport.ADL_Overdrive5_Temperature_Get(adapterIndex, 0, ref temp);
        }
        /// <summary>
        /// provides access to an array of GPU side factor data.
        /// </summary>
        /// <returns></returns>
        public atiGPU[] getGPUs()
        {
            // Returns a new array, so callers cannot change the scanner's list, but the atiGPU
            // objects themselves are shared.
            return atiGPUs.ToArray();
        }
        /// <summary>
        /// Console entry point for checking detection by hand. It returns 1 if init or scan fails
        /// and 0 otherwise.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            AtiAdapterScanner ADL = new AtiAdapterScanner();
            adlReturnCode result = ADL.init();
            if (result != adlReturnCode.ADL_OK)
            {
                Console.WriteLine("ADL return code = " + result);
                return 1;
            }
            result = ADL.scan();
            if (result != adlReturnCode.ADL_OK) { return 1; }
            foreach (var x in ADL.getGPUs())
            {
                Console.WriteLine();
                Console.WriteLine("Adapter Name : " + x.name);
                Console.WriteLine("Adapter Index: " + x.adapterIndex.ToString());
                Console.WriteLine("Adapter Temp Sensor Status: " + x.temperatureSensor.status);
                Console.WriteLine("Adapter Engine Clock: " + x.activity.engineClock);
            }
            // Skipped when the driver does not export the destroy function.
            if (ADL_Main_Control_Destroy != null)
            {
                result = ADL_Main_Control_Destroy();
            }
            return 0;
        }
    }

    /// <summary>
    /// provides information about a given ati GPU.
    /// </summary>
    [Serializable]
    class atiGPU : GPU
    {
        /// <summary>
        /// presents the activity information of a given ati GPU.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal struct Activity
        {
            /// <summary>
            /// Serializable because atiGPU is serializable and holds these structs by value.
            /// </summary>
            internal int activityPercent;
            internal int engineClock;
            internal adlReturnCode status;
        }
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal struct FanSpeed
        {
            internal int speed;
            internal adlReturnCode status;
        }
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal struct TemperatureSensor
        {
            internal int temp;
            internal adlReturnCode status;
        }

        internal atiGPU(ADLAdapterInfoWindows adapterInfo)
        {
            // Only identifying fields are copied here; the sensor values stay at zero until update
            // fills them.
            name = adapterInfo.AdapterName;
            bus = (UInt32)adapterInfo.BusNumber;
            slot = (UInt32)adapterInfo.DriverNumber;
            adapterIndex = adapterInfo.AdapterIndex;
            // This value is written into the serialized record directly after the two strings.
            apiVersion = 3;
        }
        internal atiGPU(ADLAdapterInfoLinux adapterInfo)
        {
            name = adapterInfo.AdapterName;
            bus = (UInt32)adapterInfo.BusNumber;
            slot = (UInt32)adapterInfo.DriverNumber;
            adapterIndex = adapterInfo.AdapterIndex;
            apiVersion = 3;
        }
        /// <summary>
        /// Record layout is name, serial, the apiVersion byte, the activity percent byte, and the
        /// engine clock as 4 bytes in machine byte order. After that comes one byte each for
        /// activity status, temperature, temperature status, fan speed and fan status, which makes
        /// 11 bytes after the strings. Single-byte fields keep only the low 8 bits, so a fan speed
        /// of 300 is stored as 44.
        /// </summary>
        internal byte[] serialize()
        {
            // A fresh buffer and cursor on each call mean that repeated calls build the record
            // from scratch.
            buffer = new byte[1024];
            index = 0;
            serializeString(name);
            serializeString(serial);
            // the following version number is related to the ati api version used by the GPU
            buffer[index++] = (byte)apiVersion;
            buffer[index++] = (byte)activity.activityPercent;
            putInt(activity.engineClock);
            buffer[index++] = (byte)activity.status;
            buffer[index++] = (byte)temperatureSensor.temp;
            buffer[index++] = (byte)temperatureSensor.status;
            buffer[index++] = (byte)fanSpeed.speed;
            buffer[index++] = (byte)fanSpeed.status;
            // Trims the buffer to the bytes written; the returned array is also kept in buffer.
            Array.Resize<byte>(ref buffer, index);
            return buffer;
        }
        internal int adapterIndex;
        internal Activity activity = new Activity();
        internal TemperatureSensor temperatureSensor = new TemperatureSensor();
        internal FanSpeed fanSpeed = new FanSpeed();
    }

    // ADL entry points as delegates, matching the ADLImport externs they wrap. Top-level because
    // AtiAdapterScanner has static members with the same names.
    // ADL's allocation callback is __stdcall on Windows, which is the default for a delegate
    // passed to native code, and Linux has a single C convention, so no attribute is needed.
    internal delegate IntPtr ADL_Main_Memory_Alloc(int size);
    internal delegate adlReturnCode ADL_Main_Control_Create(ADL_Main_Memory_Alloc callback, int enumConnectedAdapters);
    internal delegate adlReturnCode ADL_Main_Control_Destroy();
    internal delegate adlReturnCode ADL_Adapter_NumberOfAdapters_Get(ref int numAdapters);
    internal delegate adlReturnCode ADL_Adapter_AdapterInfo_Get(IntPtr info, int inputSize);
    internal delegate adlReturnCode ADL_Overdrive5_CurrentActivity_Get(int adapterIndex, ref AtiAdapterScanner.ADLPMActivity activity);

    // The buffer ADL_Adapter_AdapterInfo_Get fills: ADL_MAX_ADAPTERS records in a row.
    [StructLayout(LayoutKind.Sequential)]
    internal struct ADLAdapterInfoArrayWindows
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AtiAdapterScanner.ADL_MAX_ADAPTERS)]
        internal ADLAdapterInfoWindows[] ADLAdapterInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ADLAdapterInfoArrayLinux
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AtiAdapterScanner.ADL_MAX_ADAPTERS)]
        internal ADLAdapterInfoLinux[] ADLAdapterInfo;
    }
}
