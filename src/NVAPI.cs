/*
 * Declares the NVAPI status codes, enums and marshaled structs, and loads the library's functions
 * as delegates. NVAPI's static constructor runs on first use of the class. It picks nvapi64.dll or
 * nvapi.dll by pointer size, fetches nvapi_QueryInterface entries by numeric id, and calls the
 * initialize function; only if that returns OK does it look up the rest. Each struct's byte size
 * is fixed by its SizeConst arrays and must equal the size half of its matching *_VER constant.
 * Callers null-check the delegates, except the two string wrappers, which report NULL_DELEGATE
 * themselves.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace com.ixleria.allerel {
	/// <summary>
	/// NvAPI_Status numbers; UNKNOWN and NULL_DELEGATE are this program's own and positive, so
	/// they never clash with NVAPI's codes (0 and negative), nor as the bytes callers write.
	/// </summary>
	enum NvStatus {
		/// <summary>
		/// Zero is the only success value; every listed NVAPI failure is negative.
		/// </summary>
		OK = 0,
		ERROR = -1,
		LIBRARY_NOT_FOUND = -2,
		NO_IMPLEMENTATION = -3,
		API_NOT_INITIALIZED = -4,
		INVALID_ARGUMENT = -5,
		NVIDIA_DEVICE_NOT_FOUND = -6,
		END_ENUMERATION = -7,
		INVALID_HANDLE = -8,
		INCOMPATIBLE_STRUCT_VERSION = -9,
		HANDLE_INVALIDATED = -10,
		INVALID_POINTER = -14,
		EXPECTED_LOGICAL_GPU_HANDLE = -100,
		EXPECTED_PHYSICAL_GPU_HANDLE = -101,
		EXPECTED_DISPLAY_HANDLE = -102,
		INVALID_COMBINATION = -103,
		NOT_SUPPORTED = -104,
		DEVICE_BUSY = -108,
		DATA_NOT_FOUND = -121,
		FUNCTION_NOT_FOUND = -136,
		INVALID_USER_PRIVILEGE = -137,
		GPU_NOT_POWERED = -220,
		// not NVAPI's: no call made yet / the function is missing from the library
		UNKNOWN = 1,
		/// <summary>
		/// The string wrappers below return it when their delegate was never loaded, and
		/// Nvidia.scan returns it when enumeration is unavailable.
		/// </summary>
		NULL_DELEGATE = 2
	}

	// NV_THERMAL_TARGET
	enum NvThermalTarget {
		NONE = 0,
		GPU = 1,
		MEMORY = 2,
		POWER_SUPPLY = 4,
		BOARD = 8,
		/// <summary>
		/// These are bit flags, and ALL is 1 | 2 | 4 | 8 = 15, every single target together.
		/// </summary>
		ALL = 15,
		UNKNOWN = -1
	}

	// NV_COOLER_TARGET
	enum NvGPUCoolerTarget {
		NONE = 0,
		GPU = 1,
		MEMORY = 2,
		POWER_SUPPLY = 4,
		/// <summary>
		/// ALL is 1 | 2 | 4 = 7, the three targets together; this enum has no BOARD bit.
		/// </summary>
		ALL = 7
	}

	// NV_EVENT_LEVEL, from NvAPI_GPU_GetCurrentFanSpeedLevel
	enum NvEventLevel {
		UNKNOWN = 0,
		NORMAL = 1,
		WARNING = 2,
		CRITICAL = 3
	}

	// NV_GPU_PERF_VOLTAGE_INFO_DOMAIN_ID
	enum NvGPUPerfVoltageInfoDomainId {
		CORE = 0,
		UNDEFINED = 16
	}

	// Opaque NVAPI handles; held by the [Serializable] nvidiaGPU.
	[Serializable]
	[StructLayout(LayoutKind.Sequential)]
	internal struct NvPhysicalGpuHandle {
		/// <summary>
		/// The raw pointer value is never dereferenced in managed code; Nvidia.getDisplays matches
		/// GPUs to displays by comparing it for equality.
		/// </summary>
		internal IntPtr ptr;
	}

	[Serializable]
	[StructLayout(LayoutKind.Sequential)]
	internal struct NvDisplayHandle {
		/// <summary>
		/// IntPtr.Zero, the default value, marks a GPU without a display in the array that
		/// Nvidia.getDisplays builds, and it also blocks later displays from overwriting the first
		/// match.
		/// </summary>
		internal IntPtr ptr;
	}

	// NV_DISPLAY_DRIVER_VERSION (140 bytes)
	[StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
	internal struct NvDisplayDriverVersion {
		/// <summary>
		/// As in every versioned struct here, Version must hold the matching *_VER constant before
		/// the call, so the library knows which layout it was handed.
		/// </summary>
		internal uint Version;
		internal uint DriverVersion;
		internal uint BuildChangeListNum;
		/// <summary>
		/// ByValTStr with Ansi characters embeds a 64-byte buffer, giving 12 + 64 + 64 = 140 bytes
		/// in all; the marshaller keeps at most 63 characters and stops at the first null.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = NVAPI.SHORT_STRING_MAX)]
		internal string BuildBranch;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = NVAPI.SHORT_STRING_MAX)]
		internal string Adapter;
	}

	// NV_BOARD_INFO_V1 (20 bytes)
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct NvBoardInfo {
		internal uint version;
		/// <summary>
		/// The 16 inline bytes after the 4-byte version give the 20 bytes written in
		/// GPU_BOARDINFO_VER.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		internal byte[] boardNum;
	}

	// One sensor of NV_GPU_THERMAL_SETTINGS_V2
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct NvSensor {
		internal int Controller;
		internal int DefaultMinTemp;
		internal int DefaultMaxTemp;
		internal int CurrentTemp;
		/// <summary>
		/// The enum marshals as a 4-byte int, so each sensor is five ints, or 20 bytes.
		/// </summary>
		internal NvThermalTarget Target;
	}

	// NV_GPU_THERMAL_SETTINGS_V2 (68 bytes)
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct NvGPUThermalSettings {
		internal uint Version;
		/// <summary>
		/// Count tells how many of the three Sensor slots hold data; the array itself always
		/// marshals as three entries.
		/// </summary>
		internal uint Count;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = NVAPI.MAX_THERMAL_SENSORS_PER_GPU)]
		internal NvSensor[] Sensor;
	}

	// One cooler of NV_GPU_COOLER_SETTINGS (undocumented)
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct NvCooler {
		internal int type;
		internal int controller;
		internal int defaultMin;
		internal int defaultMax;
		internal int currentMin;
		internal int currentMax;
		internal int currentLevel;
		internal int defaultPolicy;
		internal int currentPolicy;
		/// <summary>
		/// The enum field marshals as a 4-byte int, so twelve ints make 48 bytes per cooler, and 8
		/// + 20 × 48 = 968.
		/// </summary>
		internal NvGPUCoolerTarget target;
		internal int controlType;
		internal int active;
	}

	// NV_GPU_COOLER_SETTINGS, version 2 with 20 coolers (968 bytes)
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct NvGPUCoolerSettings {
		internal uint Version;
		internal uint Count;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = NVAPI.MAX_COOLER_PER_GPU)]
		internal NvCooler[] Cooler;
	}

	// NV_CLOCKS_INFO of NvAPI_GPU_GetAllClocks (1156 bytes)
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct NvClocks {
		internal uint Version;
		/// <summary>
		/// 288 uints after the version give 4 + 288 × 4 = 1156 bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = NVAPI.MAX_CLOCKS_PER_GPU)]
		internal uint[] Clock;
	}

	// One utilization domain of NV_GPU_DYNAMIC_PSTATES_INFO_EX (bIsPresent is bit 0)
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct NvPState {
		/// <summary>
		/// UnmanagedType.Bool is the 4-byte Win32 BOOL, so each domain is 8 bytes and the whole
		/// struct is 8 + 8 × 8 = 72.
		/// </summary>
		[MarshalAs(UnmanagedType.Bool)]
		internal bool Present;
		internal int Percentage;
	}

	// NV_GPU_DYNAMIC_PSTATES_INFO_EX (72 bytes)
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct NvPStates {
		internal uint Version;
		internal uint Flags;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = NVAPI.MAX_GPU_UTILIZATIONS)]
		internal NvPState[] PStates;
	}

	// NV_USAGES_INFO of NvAPI_GPU_GetUsages (136 bytes)
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct NvUsages {
		internal uint Version;
		/// <summary>
		/// 33 uints after the version give 4 + 33 × 4 = 136 bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = NVAPI.MAX_USAGES_PER_GPU)]
		internal uint[] Usage;
	}

	// NV_DISPLAY_DRIVER_MEMORY_INFO_V2 (24 bytes); Values in kB, indexed by NVAPI.NV_DISPLAY_DRIVER_MEMORY_INFO
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct NvMemoryInfo {
		internal uint Version;
		/// <summary>
		/// Five 4-byte slots after the version give 24 bytes; read a slot by casting an
		/// NV_DISPLAY_DRIVER_MEMORY_INFO member to int.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = NVAPI.MAX_MEMORY_VALUES_PER_GPU)]
		internal uint[] Values;
	}

	// NV_VOLTAGES of NvAPI_GPU_GetVoltages (undocumented, 16588 bytes)
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct NvGPUPerfVoltages {
		internal uint version;
		internal uint flags;
		internal uint numDomains;
		/// <summary>
		/// Sixteen NvVoltageDomain entries follow the 12-byte header, and their size decides
		/// whether the total reaches the 16588 bytes in GPU_VOLTAGES_VER.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = NVAPI.MAX_GPU_PERF_VOLTAGES)]
		internal NvVoltageDomain[] domains;
	}

	/// <summary>
	/// Loads nvapi_QueryInterface and the functions the GPU code calls. Without the library every
	/// delegate stays null and nothing throws.
	/// </summary>
	internal static class NVAPI {
		/// <summary>
		/// These limits are the SizeConst values of the struct arrays above. Changing one changes
		/// that struct's size, and the size half of its *_VER constant must change with it, or the
		/// version no longer describes the layout passed.
		/// </summary>
		internal const int SHORT_STRING_MAX = 64;
		internal const int MAX_PHYSICAL_GPUS = 64;
		internal const int MAX_THERMAL_SENSORS_PER_GPU = 3;
		internal const int MAX_COOLER_PER_GPU = 20;
		internal const int MAX_CLOCKS_PER_GPU = 288;
		internal const int MAX_GPU_UTILIZATIONS = 8;
		internal const int MAX_USAGES_PER_GPU = 33;
		internal const int MAX_MEMORY_VALUES_PER_GPU = 5;
		internal const int MAX_GPU_PERF_VOLTAGES = 16;

		// MAKE_NVAPI_VERSION: sizeof(struct) | version << 16
		internal const uint DISPLAY_DRIVER_VERSION_VER = 140 | (1 << 16);
		/// <summary>
		/// For example, 20 | (1 &lt;&lt; 16) = 0x00010014 = 65556, with size 20 in the low 16 bits
		/// and version 1 in the high bits.
		/// </summary>
		internal const uint GPU_BOARDINFO_VER = 20 | (1 << 16);
		/// <summary>
		/// 68 | (2 &lt;&lt; 16) = 0x00020044, which is version 2 of the 68-byte thermal layout.
		/// </summary>
		internal const uint GPU_THERMAL_SETTINGS_VER = 68 | (2 << 16);
		internal const uint GPU_COOLER_SETTINGS_VER = 968 | (2 << 16);
		internal const uint GPU_CLOCKS_VER = 1156 | (2 << 16);
		internal const uint GPU_PSTATES_VER = 72 | (1 << 16);
		internal const uint GPU_USAGES_VER = 136 | (1 << 16);
		internal const uint GPU_MEMORY_INFO_VER = 24 | (2 << 16);
		internal const uint GPU_VOLTAGES_VER = 16588 | (1 << 16);

		// Slots of NvMemoryInfo.Values (the V2 fields after version)
		internal enum NV_DISPLAY_DRIVER_MEMORY_INFO {
			DEDICATED = 0,
			TOTAL_AVAILABLE = 1,
			SYSTEM = 2,
			SHARED_SYSTEM = 3,
			CURRENT_AVAILABLE = 4
		}

		/// <summary>
		/// Every pointer from nvapi_QueryInterface is called as Cdecl. In a 32-bit process a
		/// mismatched convention would unbalance the stack; x64 has a single convention.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus InitializeDelegate();
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus EnumPhysicalGPUsDelegate([Out] NvPhysicalGpuHandle[] handles, out int count);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus EnumNvidiaDisplayHandleDelegate(int thisEnum, out NvDisplayHandle displayHandle);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetPhysicalGPUsFromDisplayDelegate(NvDisplayHandle displayHandle, [Out] NvPhysicalGpuHandle[] handles, out int count);
		/// <summary>
		/// This delegate is private because the StringBuilder must already have room for a
		/// 64-character short string, and only the two wrappers below guarantee that.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate NvStatus GpuStringDelegate(NvPhysicalGpuHandle handle, StringBuilder name);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate NvStatus DisplayStringDelegate(NvDisplayHandle displayHandle, StringBuilder name);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetDisplayDriverVersionDelegate(NvDisplayHandle displayHandle, ref NvDisplayDriverVersion version);
		// bus id, slot id, tach reading, frame buffer size
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GpuUIntDelegate(NvPhysicalGpuHandle handle, out uint value);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetBoardInfoDelegate(NvPhysicalGpuHandle handle, ref NvBoardInfo info);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetThermalSettingsDelegate(NvPhysicalGpuHandle handle, int sensorIndex, ref NvGPUThermalSettings settings);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetFanSpeedDelegate(NvPhysicalGpuHandle handle, ref NvEventLevel level);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetVenturaStateDelegate(ref NvVenturaState state);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetVenturaPowerReadingDelegate(NvVenturaDevice device, out uint power);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetCoolerSettingsDelegate(NvPhysicalGpuHandle handle, int coolerIndex, ref NvGPUCoolerSettings settings);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetAllClocksDelegate(NvPhysicalGpuHandle handle, ref NvClocks clocks);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetPStatesDelegate(NvPhysicalGpuHandle handle, ref NvPStates pstates);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetUsagesDelegate(NvPhysicalGpuHandle handle, ref NvUsages usages);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetMemoryInfoDelegate(NvDisplayHandle displayHandle, ref NvMemoryInfo info);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetVoltagesDelegate(NvPhysicalGpuHandle handle, ref NvGPUPerfVoltages voltages);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NvStatus GetPCIIdentifiersDelegate(NvPhysicalGpuHandle handle, out uint deviceId, out uint subSystemId, out uint revisionId, out uint extDeviceId);

		/// <summary>
		/// These fields are assigned only in the static constructor. Each stays null when the
		/// library is missing, initialization fails, or the id is not found, so every caller must
		/// check for null first.
		/// </summary>
		internal static readonly InitializeDelegate NvAPI_Initialize;
		internal static readonly EnumPhysicalGPUsDelegate EnumPhysicalGPUs;
		internal static readonly EnumNvidiaDisplayHandleDelegate EnumNvidiaDisplayHandle;
		internal static readonly GetPhysicalGPUsFromDisplayDelegate GetPhysicalGPUsFromDisplay;
		/// <summary>
		/// This delegate is reached only through GPU_GetFullName, and getDisplayName only through
		/// GetAssociatedNVidiaDisplayName.
		/// </summary>
		private static readonly GpuStringDelegate getFullName;
		private static readonly DisplayStringDelegate getDisplayName;
		internal static readonly GetDisplayDriverVersionDelegate GetDisplayDriverVersion;
		internal static readonly GpuUIntDelegate GPU_GetBusId;
		internal static readonly GpuUIntDelegate GPU_GetBusSlotId;
		internal static readonly GetBoardInfoDelegate GPU_GetBoardInfo;
		internal static readonly GetThermalSettingsDelegate GPU_GetThermalSettings;
		internal static readonly GpuUIntDelegate GPU_GetTachReading;
		internal static readonly GetFanSpeedDelegate GPU_GetFanSpeed;
		internal static readonly GetVenturaStateDelegate SYS_GetVenturaState;
		internal static readonly GetVenturaPowerReadingDelegate SYS_GetVenturaPowerReading;
		internal static readonly GetCoolerSettingsDelegate GPU_GetCoolerSettings;
		internal static readonly GetAllClocksDelegate GPU_GetAllClocks;
		internal static readonly GetPStatesDelegate GPU_GetDynamicPstatesInfoEx;
		internal static readonly GetUsagesDelegate GPU_GetUsages;
		internal static readonly GpuUIntDelegate GPU_GetPhysicalFrameBufferSize;
		internal static readonly GetMemoryInfoDelegate GetDisplayDriverMemoryInfo;
		internal static readonly GetVoltagesDelegate GPU_GetVoltages;
		internal static readonly GetPCIIdentifiersDelegate GPU_GetPCIIdentifiers;

		/// <summary>
		/// Both imports name the same export. P/Invoke resolves a library only on its first call,
		/// so the process loads only the one that get picks.
		/// </summary>
		[DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr QueryInterface64(uint id);
		[DllImport("nvapi.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr QueryInterface32(uint id);

		/// <summary>
		/// The function with this nvapi_QueryInterface id, or null when the library lacks it.
		/// </summary>
		private static T get<T>(uint id) where T : class {
			// 8-byte pointers mean a 64-bit process, which needs nvapi64.dll. A missing library
			// throws DllNotFoundException here, which the static constructor catches.
			IntPtr ptr = IntPtr.Size == 8 ? QueryInterface64(id) : QueryInterface32(id);
			// A zero pointer means the library has no function with this id.
			if(ptr == IntPtr.Zero)
				return null;
			// T must be a delegate type; the class constraint does not enforce that, and
			// GetDelegateForFunctionPointer throws for a non-delegate T.
			return Marshal.GetDelegateForFunctionPointer(ptr, typeof(T)) as T;
		}

		/// <summary>
		/// Catching every exception keeps the type initializer from failing. A failing static
		/// constructor would turn each later access to NVAPI into a TypeInitializationException;
		/// here the delegates simply stay null instead.
		/// </summary>
		static NVAPI() {
			try {
				NvAPI_Initialize = get<InitializeDelegate>(0x0150E828);
				// The other functions are looked up only after a successful initialize.
				if(NvAPI_Initialize == null || NvAPI_Initialize() != NvStatus.OK)
					return;
				// Each lookup is independent, so a library that lacks some ids leaves only those
				// delegates null.
				EnumPhysicalGPUs = get<EnumPhysicalGPUsDelegate>(0xE5AC921F);
				EnumNvidiaDisplayHandle = get<EnumNvidiaDisplayHandleDelegate>(0x9ABDD40D);
				GetPhysicalGPUsFromDisplay = get<GetPhysicalGPUsFromDisplayDelegate>(0x34EF9506);
				getFullName = get<GpuStringDelegate>(0xCEEE8E9F);
				getDisplayName = get<DisplayStringDelegate>(0x22A78B05);
				GetDisplayDriverVersion = get<GetDisplayDriverVersionDelegate>(0xF951A4D1);
				GPU_GetBusId = get<GpuUIntDelegate>(0x1BE0B8E5);
				GPU_GetBusSlotId = get<GpuUIntDelegate>(0x2A0A350F);
				GPU_GetBoardInfo = get<GetBoardInfoDelegate>(0x22D54523);
				GPU_GetThermalSettings = get<GetThermalSettingsDelegate>(0xE3640A56);
				GPU_GetTachReading = get<GpuUIntDelegate>(0x5F608315);
				GPU_GetFanSpeed = get<GetFanSpeedDelegate>(0xBD71F0C9);	// NvAPI_GPU_GetCurrentFanSpeedLevel
				SYS_GetVenturaState = get<GetVenturaStateDelegate>(0xCB7C208D);
				SYS_GetVenturaPowerReading = get<GetVenturaPowerReadingDelegate>(0x63685979);
				GPU_GetCoolerSettings = get<GetCoolerSettingsDelegate>(0xDA141340);
				GPU_GetAllClocks = get<GetAllClocksDelegate>(0x1BD69F49);
				GPU_GetDynamicPstatesInfoEx = get<GetPStatesDelegate>(0x60DED2ED);
				GPU_GetUsages = get<GetUsagesDelegate>(0x189A1FDF);
				GPU_GetPhysicalFrameBufferSize = get<GpuUIntDelegate>(0x46FBEB03);
				GetDisplayDriverMemoryInfo = get<GetMemoryInfoDelegate>(0x774AA982);
				GPU_GetVoltages = get<GetVoltagesDelegate>(0x7D656244);
				GPU_GetPCIIdentifiers = get<GetPCIIdentifiersDelegate>(0x2DDFB66E);
			} catch(Exception) {
				// DllNotFoundException, EntryPointNotFoundException or a bad pointer: NVAPI is absent
			}
		}

		/// <summary>
		/// This always sets name. With no delegate, name is "" and the status is NULL_DELEGATE;
		/// otherwise name is whatever the library wrote into the buffer, whatever the status.
		/// </summary>
		internal static NvStatus GPU_GetFullName(NvPhysicalGpuHandle handle, out string name) {
			// A capacity of 64 covers the library's short-string buffer; the same holds for
			// GetAssociatedNVidiaDisplayName below.
			StringBuilder builder = new StringBuilder(SHORT_STRING_MAX);
			NvStatus status = getFullName == null ? NvStatus.NULL_DELEGATE : getFullName(handle, builder);
			name = builder.ToString();
			return status;
		}

		internal static NvStatus GetAssociatedNVidiaDisplayName(NvDisplayHandle displayHandle, out string name) {
			StringBuilder builder = new StringBuilder(SHORT_STRING_MAX);
			NvStatus status = getDisplayName == null ? NvStatus.NULL_DELEGATE : getDisplayName(displayHandle, builder);
			name = builder.ToString();
			return status;
		}
	}
}
