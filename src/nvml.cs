using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Diagnostics;

//NVML is provided as part of the driver distribution
//Located in \windows\system32\nvml.dll

namespace com.ixleria.allerel
{
	class nvml
	{
	
	//Marshalling structs
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
		internal struct nvmlMemory_t
		{
			//All in bytes
			internal ulong total;
			internal ulong free;
			internal ulong used;
		}

[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 8)]
		internal struct nvmlUtilization_t
		{
			internal uint gpu;
			internal uint memory;
		}

/// <summary>
/// Field order and sizes must match the native PCI info struct. The 16-byte bus id comes first, so
/// removing or reordering fields shifts bus and device to the wrong offsets.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
		unsafe private struct nvmlPciInfo_t
	{
			private fixed byte busId[16];
			private uint domain;
			internal uint bus;
			internal uint device;
			private uint pciDeviceId;
			private uint pciSubSystemId;
			private uint reserved0;
			private uint reserved1;
			private uint reserved2;
			private uint reserved3;
	}	

	
	//GPU list
	static List<nvidiaGPU> nvidiaGPUs = new List<nvidiaGPU>();
	
	//This only needs to be done once, right at startup
	protected static bool initialized=false;
	private const int MAX_STRING_LEN = 81;

	private const string nvmldll="nvml.dll";

	[DllImport("kernel32", SetLastError=true)] private static extern IntPtr LoadLibrary(string lpFileName);

[DllImport(nvmldll)]
protected static extern nvmlReturn_t nvmlInit();

[DllImport(nvmldll)]
static extern nvmlReturn_t nvmlShutdown();

[DllImport(nvmldll)]
static extern nvmlReturn_t nvmlSystemGetDriverVersion(StringBuilder version,uint length);

[DllImport(nvmldll)]
static extern nvmlReturn_t nvmlDeviceGetCount(out uint deviceCount);
	
[DllImport(nvmldll)]
static extern nvmlReturn_t nvmlDeviceGetHandleByIndex(uint index,ref IntPtr device);

[DllImport(nvmldll)]
static extern nvmlReturn_t nvmlDeviceGetName(IntPtr device,StringBuilder name,uint length);

[DllImport(nvmldll)]
unsafe static extern nvmlReturn_t nvmlDeviceGetPciInfo(IntPtr device,ref nvmlPciInfo_t pci);

[DllImport(nvmldll)]
unsafe static extern nvmlReturn_t nvmlDeviceGetSerial(IntPtr device,StringBuilder serial,uint length);

[DllImport(nvmldll)]
unsafe internal static extern nvmlReturn_t nvmlDeviceGetTemperature(IntPtr device,nvmlTemperatureSensors_t sensorType,out uint temp);

[DllImport(nvmldll)]
unsafe internal static extern nvmlReturn_t nvmlDeviceGetFanSpeed(IntPtr device,out int speed);

[DllImport(nvmldll)]
unsafe internal static extern nvmlReturn_t nvmlDeviceGetUtilizationRates(IntPtr device,ref nvmlUtilization_t utilization);

[DllImport(nvmldll)]
internal static extern nvmlReturn_t nvmlDeviceGetMemoryInfo(IntPtr device,ref nvmlMemory_t memory);

[DllImport(nvmldll)]
internal static extern nvmlReturn_t nvmlDeviceGetDriverModel(IntPtr device,out int current,out int pending);

[DllImport(nvmldll)]
internal static extern nvmlReturn_t nvmlDeviceGetPowerUsage(IntPtr device,out uint power);

[DllImport(nvmldll)]
internal static extern nvmlReturn_t nvmlDeviceGetInforomVersion(IntPtr device,nvmlInforomObject_t infoRom,StringBuilder version,uint length);

[DllImport(nvmldll)]
internal static extern nvmlReturn_t nvmlDeviceGetClockInfo(IntPtr device,nvmlClockType_t type, out uint clock);

[DllImport(nvmldll)]
internal static extern nvmlReturn_t nvmlDeviceGetApplicationsClock(IntPtr device, uint clockType, out uint clocksMHz);

[DllImport(nvmldll)]
internal static extern nvmlReturn_t nvmlDeviceGetSupportedMemoryClocks(IntPtr device, ref uint count, uint[] clocksMHz);

[DllImport(nvmldll)]
internal static extern nvmlReturn_t nvmlDeviceGetSupportedGraphicsClocks(IntPtr device, uint memoryClockHz, ref uint count, uint[] clockMHz);

[DllImport(nvmldll)]
internal static extern nvmlReturn_t nvmlDeviceSetApplicationsClocks(IntPtr device, uint memClockHz, uint graphicsClockMHz);

[DllImport(nvmldll)]
static extern nvmlReturn_t nvmlDeviceGetMaxClockInfo(IntPtr device,nvmlClockType_t type,out uint clock);

	internal static nvmlReturn_t init(){
		nvmlReturn_t ret;  
		try
		{
			//Refer to http://stackoverflow.com/questions/5272356/c-sharp-with-nvapi-and-nvml-driver-level-access
			if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
			
				//NVML's copy software is incredibly stupid.  For whatever reason, they not only don't update but only install when the driver actually changes, not even version.  So our little copy needs to check for an update that will be overwritten.  But of course, it won't even be the same file size.

				//So we use a couple different methods to validate we got the right file.  If it's not in NVSMI, we use the one in DriverStore rather than using PInvoke

				string nvidiapath=Environment.GetEnvironmentVariable("ProgramFiles")+"\\NVIDIA Corporation\\NVSMI\\";
				//nvidiapath must end in a backslash

				string nvmlshort=nvidiapath+nvmldll;

				// The driver store is searched only when no copy sits in NVSMI, so an existing
				// copy is never replaced here.
				if (!File.Exists(nvmlshort))
				{
					//Only works if nvidia-smi installed
					//We use a shortcut w/ the file timestamp
					DateTime timestamp = File.GetLastWriteTime(nvidiapath+"nvidia-smi.exe");

					//Iterate through all names that start with NV in driver store
					string[] directories=Directory.GetDirectories(Environment.SystemDirectory+"\\DriverStore\\FileRepository","nv*");
	
					foreach (string dir in directories)
					{
						string test=dir+"\\nvml.dll";
						if (File.Exists(test))
						{
							// The copy is chosen by an exact write-time match with nvidia-smi.exe.
							// The first matching folder wins.
							if (File.GetLastWriteTime(test)==timestamp)
							{
								File.Copy(test,nvmlshort);
								break;
							}
						}
					}
					//Note - if this fails - we'll just not load NVML.dll
				}

			
			
				// Loading by full path puts the module in the process first, so the later
				// DllImport of nvml.dll binds to this copy.
				IntPtr handle=LoadLibrary(nvmlshort);
				if (handle==IntPtr.Zero) {
					cvAgent.writeEventLogOnce("Unable to load NVML library from "+nvmlshort,EventLogEntryType.Information);
					return nvmlReturn_t.NVML_LIBRARY_NOT_FOUND;
				}
			}
			Stopwatch s=Stopwatch.StartNew();
			ret=nvmlInit();
			s.Stop();
			// A monotonic timer, so midnight or a clock change does not skew the delay. For
			// example, 4500 ms logs "over 4 seconds" because of integer division.
			int delay=(int)s.ElapsedMilliseconds;
			if (delay>4000) cvAgent.eventLog.WriteEntry("NVIDIA NVML Initialization took too long (over "+(delay/1000)+" seconds)",EventLogEntryType.Warning);
		}
		catch{
		    cvAgent.writeEventLogOnce("Unable to load NVML library",EventLogEntryType.Warning);  
						return nvmlReturn_t.NVML_LIBRARY_NOT_FOUND;
		}
		
		// The flag is set only on success, so the next scan tries init again.
		if (ret == nvmlReturn_t.NVML_SUCCESS) {
			initialized=true;
		}
		return ret;
	}
	
	internal static nvmlReturn_t shutdown()
	{
		initialized=false;
		return nvmlShutdown();
	}

	/* Routines to gather info on GPUs */
	internal static nvmlReturn_t scan()
	{
		// The list is cleared before any early return, so a failed scan leaves no GPUs from
		// earlier.
		nvidiaGPUs.Clear();
		nvmlReturn_t ret;
		if (!initialized) {
			ret=init();
			if (ret != nvmlReturn_t.NVML_SUCCESS) {
				return ret;
			}
		}
		uint deviceCount=0;
		ret=nvmlDeviceGetCount(out deviceCount);
		// Zero devices returns the success code with an empty list.
		if (ret != nvmlReturn_t.NVML_SUCCESS || deviceCount==0) {
			return ret;
		}
		
		// IntPtr is a value type, so each nvidiaGPU keeps its own handle value even though this
		// variable is reused.
		IntPtr device=new IntPtr();
		
		// Indices whose handle lookup fails are skipped, and the scan still reports success.
		for (int i=0;i<deviceCount;i++)
		{
			ret=nvmlDeviceGetHandleByIndex((uint)i,ref device);
			if (ret == nvmlReturn_t.NVML_SUCCESS) {
				nvmlPciInfo_t pciInfo=new nvmlPciInfo_t();
				unsafe
				{
					ret=nvmlDeviceGetPciInfo(device,ref pciInfo);
					StringBuilder name=new StringBuilder(MAX_STRING_LEN);
					ret=nvmlDeviceGetName(device,name,MAX_STRING_LEN);
					StringBuilder serial=new StringBuilder(30);
					ret=nvmlDeviceGetSerial(device,serial,30);
					// i is the NVML enumeration index. Bus and device come from the PCI info read
					// above.
					nvidiaGPU newdevice=new nvidiaGPU(i,device,pciInfo.bus,pciInfo.device,name.ToString(),serial.ToString());
					nvidiaGPUs.Add(newdevice);
					// The device is added to the list before its first update.
					newdevice.nvmlUpdate();
				}
			}
		}
		return nvmlReturn_t.NVML_SUCCESS;
	}
	
	internal static string getDriverVersion()
	{
		StringBuilder version= new StringBuilder(MAX_STRING_LEN);
		nvmlSystemGetDriverVersion(version,MAX_STRING_LEN);
		return version.ToString();
	}
		
	//Return nvidia GPU Info
	internal static nvidiaGPU[] getGPUs()
	{
		return nvidiaGPUs.ToArray();
	}
	
	
	internal static void setApplicationsClocks(){ //We can send every time AlleRel starts up.
		IntPtr device;
		uint applicationClock;
		uint maxMemClock;
		uint maxSMClock;
		nvmlReturn_t nvret;
		
		// This only acts on GPUs found by the last scan, so scan must run first.
		foreach (nvidiaGPU nvGPU in nvidiaGPUs){
			device = nvGPU.device;
			nvret=nvmlDeviceGetApplicationsClock(device,(uint)nvmlClockType_t.NVML_CLOCK_CORE,out applicationClock);
			//Get max mem clock
			nvret=nvmlDeviceGetMaxClockInfo(device,nvmlClockType_t.NVML_CLOCK_MEM,out maxMemClock);
			//Get max SM clock
			nvret=nvmlDeviceGetMaxClockInfo(device,nvmlClockType_t.NVML_CLOCK_SM,out maxSMClock);
			//Set to max of both systems if we're not already at max.
			if ((applicationClock<maxSMClock)&&(nvret==nvmlReturn_t.NVML_SUCCESS))
			{
				nvret=nvmlDeviceSetApplicationsClocks(device, maxMemClock, maxSMClock);
			}			
		}
	}
	
	#region Testing Code
		/// <summary>
		/// The order matters: init loads the library, scan fills the GPU list, and clocks are set
		/// from that list.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			if (init() != nvmlReturn_t.NVML_SUCCESS) return 1;
			getDriverVersion();
			scan();
			setApplicationsClocks();
			return 0;
		}
		#endregion
	}
}
