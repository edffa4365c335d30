/*
 * Holds the state of one NVIDIA GPU, filled through one of two APIs and then turned into a compact
 * byte record. The handle constructor sets apiVersion 1, and update then pulls NVAPI readings into
 * status-tagged structs. The device-pointer constructor sets apiVersion 2, and nvmlUpdate then
 * pulls NVML readings. serialize writes name, serial and the apiVersion byte, then the layout for
 * that version, through a shared buffer and index cursor. Readings reach the record only after the
 * matching update method has run. Before that, the record carries default zeroes, and the
 * driver-model bytes carry 255.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Diagnostics;
using Microsoft.Win32;
using System.Management;

namespace com.ixleria.allerel {
	[Serializable]
	internal class nvidiaGPU : GPU {
		/// <summary>
		/// NVAPI physical GPU handle. Only the first constructor sets it, and every NVAPI getter
		/// below queries through it.
		/// </summary>
		private NvPhysicalGpuHandle handle;
		/// <summary>
		/// A zero pointer makes update skip the display name and makes getMemoryInfo stop early
		/// with EXPECTED_DISPLAY_HANDLE.
		/// </summary>
		private NvDisplayHandle displayHandle;
		internal uint deviceId;
		private string displayName;
		private string buildBranch;
		private ushort driverVersion;
		/// <summary>
		/// getMemoryInfo first sets both memory fields to the frame buffer size. They change to
		/// driver-reported totals only when the display driver memory query succeeds.
		/// </summary>
		private uint totalMemory;
		private uint freeMemory;
		internal IntPtr device;
		private TemperatureSensor temperatureSensor;
		internal ThermalSettings thermalSettings = new ThermalSettings();
		internal TachReading tachReading = new TachReading();
		internal FanSpeed fanSpeed = new FanSpeed();
		internal CoolerSettings coolerSettings = new CoolerSettings();
		private Fan fan;
		private Utilization utilization;
		private Memory memory;
		/// <summary>
		/// Filled by the Ventura reading on the NVAPI path and by NVML on the other path. Both
		/// serializers divide it by 1000 with rounding.
		/// </summary>
		internal uint powerUsage;
		private string infoRomOEM;
		private string infoRomECC;
		private string infoRomPower;
		internal Loads loads = new Loads();
		internal Clocks clocks = new Clocks();
		internal MemoryInfo memoryInfo = new MemoryInfo();
		internal Voltages voltages = new Voltages();
		internal Clock clock;
		/// <summary>
		/// Stays -1 until nvmlUpdate runs, and the byte cast in nvmlSerialize turns -1 into 255.
		/// </summary>
		private int currentDriverModel = -1;
		private int pendingDriverModel = -1;

		/// <summary>
		/// A failed full-name query falls back to the name "NVIDIA". Setting apiVersion to 1
		/// selects nvapiSerialize.
		/// </summary>
		internal nvidiaGPU(int adapterIndex, NvPhysicalGpuHandle handle) {
			string name;
			if(NVAPI.GPU_GetFullName(handle, out name) == NvStatus.OK)
				this.name = name.Trim();
			else
				this.name= "NVIDIA";
			// Must come before the next three calls, which query through this.handle rather than
			// the parameter.
			this.handle = handle;
			deviceId = getDeviceId();
			getBusAndSlot();
			getSerial();
			apiVersion = 1;
		}

		/// <summary>
		/// The caller supplies the identity fields. Setting apiVersion to 2 makes serialize use the
		/// NVML layout.
		/// </summary>
		internal nvidiaGPU(int adapterIndex, IntPtr device, uint bus, uint slot, string name, string serial) {
			this.device = device;
			this.bus = bus;
			this.slot = slot;
			this.name = name;
			this.serial = serial;
			apiVersion = 2;
			// Card information will be updated in nvmlUpdate
		}

		internal void update(NvDisplayHandle displayHandle) {
			// Stored first because getMemoryInfo reads this field to decide whether the driver
			// memory query can run.
			this.displayHandle = displayHandle;
			deviceId = getDeviceId();
			if(displayHandle.ptr != IntPtr.Zero) {
				NVAPI.GetAssociatedNVidiaDisplayName(displayHandle, out displayName);
			}
			if(NVAPI.GetDisplayDriverVersion != null) {
				NvDisplayDriverVersion driverVersion = new NvDisplayDriverVersion();
				driverVersion.Version = NVAPI.DISPLAY_DRIVER_VERSION_VER;
				NvStatus status = NVAPI.GetDisplayDriverVersion(displayHandle, ref driverVersion);
				if(status == NvStatus.OK) {
					// The ushort cast keeps only the low 16 bits of the reported version.
					this.driverVersion = (ushort)driverVersion.DriverVersion;
					this.buildBranch = driverVersion.BuildBranch;
				}
			}
			// Each getter replaces its whole struct, so a failed query leaves default values plus
			// the failure status rather than the previous reading.
			getThermalSettings();
			getTachReading();
			getFanSpeedLevel();
			getCoolerSettings();
			getLoads();
			getMemoryInfo();
			getVenturaState();
			getVenturaPowerReading();
			getClocks();
		}

		/// <summary>
		/// Each ID is queried only while it is still zero and the delegate exists. A failure logs a
		/// warning naming the GPU through ToString.
		/// </summary>
		private void getBusAndSlot() {
			NvStatus status = NvStatus.UNKNOWN;
			if(bus == 0 && NVAPI.GPU_GetBusId != null) {
				status = NVAPI.GPU_GetBusId(handle, out bus);
				if(status != NvStatus.OK) {
					cvAgent.writeEventLogOnce("Unable to determine busID for " + this, EventLogEntryType.Warning);
				}
			}
			status = NvStatus.UNKNOWN;
			if(slot == 0 && NVAPI.GPU_GetBusSlotId != null) {
				status = NVAPI.GPU_GetBusSlotId(handle, out slot);
				if(status != NvStatus.OK) {
					cvAgent.writeEventLogOnce("Unable to determine busSlotID for " + this, EventLogEntryType.Warning);
				}
			}
		}

		/// <summary>
		/// Writes into a fixed 0x400-byte buffer, then trims it to the bytes actually written. A
		/// reader uses the apiVersion byte to pick the layout that follows.
		/// </summary>
		internal byte[] serialize() {
			buffer = new byte[0x400];
			index = 0;
			serializeString(name);
			serializeString(serial);
			buffer[index++] = (byte)apiVersion;
			if(apiVersion == 1)
				nvapiSerialize();
			else if(apiVersion == 2)
				nvmlSerialize();
			// Cuts off the unused tail, so the returned array length equals the final cursor
			// position.
			Array.Resize(ref buffer, index);
			return buffer;
		}

		/// <summary>
		/// Fields are written in a fixed order that a reader must mirror. Single-byte fields keep
		/// only their low 8 bits, so a speed of 300 would be written as 44.
		/// </summary>
		private void nvmlSerialize() {
			// The driver version is queried here, at serialization time, rather than cached by
			// nvmlUpdate.
			string driverVersion = nvml.getDriverVersion();
			serializeString(driverVersion);
			buffer[index++] = (byte)currentDriverModel;
			buffer[index++] = (byte)pendingDriverModel;
			buffer[index++] = (byte)temperatureSensor.temp;
			buffer[index++] = (byte)temperatureSensor.sensorType;
			buffer[index++] = (byte)temperatureSensor.status;
			buffer[index++] = (byte)fan.speed;
			buffer[index++] = (byte)fan.status;
			buffer[index++] = (byte)utilization.nvmlUtilization.gpu;
			buffer[index++] = (byte)utilization.nvmlUtilization.memory;
			buffer[index++] = (byte)utilization.status;
			// Each value takes eight bytes in the machine byte order from BitConverter.
			putUlong(memory.nvmlMemory.total);
			putUlong(memory.nvmlMemory.free);
			putUlong(memory.nvmlMemory.used);
			buffer[index++] = (byte)memory.status;
			serializeString(infoRomOEM);
			serializeString(infoRomECC);
			serializeString(infoRomPower);
			// Rounds to the nearest thousand, with exact halves rounded down. For example, 152600
			// becomes 152 with remainder 600, so 153 is written. 152500 stays 152 because the
			// remainder must exceed 500.
			ushort power = (ushort)(powerUsage / 1000);
			if(powerUsage % 1000 > 500) power++;
			putUshort(power);
			putUint(clock.speed);
			buffer[index++] = (byte)clock.status;
		}

		/// <summary>
		/// Each list is written as a count byte followed by its entries: 5 bytes per sensor, 12 per
		/// cooler, 1 per load and 2 per clock. The null checks allow serializing before update,
		/// when the count is 0 and no entries follow.
		/// </summary>
		private void nvapiSerialize() {
			buffer[index++] = (byte)thermalSettings.count;
			if(thermalSettings.sensors != null)
			foreach(NvSensor sensor in thermalSettings.sensors) {
				buffer[index++] = (byte)sensor.Controller;
				buffer[index++] = (byte)sensor.DefaultMinTemp;
				buffer[index++] = (byte)sensor.DefaultMaxTemp;
				buffer[index++] = (byte)sensor.CurrentTemp;
				buffer[index++] = (byte)sensor.Target;
			}
			buffer[index++] = (byte)thermalSettings.status;
			buffer[index++] = (byte)tachReading.reading;
			buffer[index++] = (byte)tachReading.status;
			buffer[index++] = (byte)coolerSettings.count;
			if(coolerSettings.coolers != null)
			foreach(NvCooler cooler in coolerSettings.coolers) {
				buffer[index++] = (byte)cooler.type;
				buffer[index++] = (byte)cooler.controller;
				buffer[index++] = (byte)cooler.defaultMin;
				buffer[index++] = (byte)cooler.defaultMax;
				buffer[index++] = (byte)cooler.currentMin;
				buffer[index++] = (byte)cooler.currentMax;
				buffer[index++] = (byte)cooler.currentLevel;
				buffer[index++] = (byte)cooler.defaultPolicy;
				buffer[index++] = (byte)cooler.currentPolicy;
				buffer[index++] = (byte)cooler.target;
				buffer[index++] = (byte)cooler.controlType;
				buffer[index++] = (byte)cooler.active;
			}
			buffer[index++] = (byte)coolerSettings.status;
			buffer[index++] = (byte)loads.count;
			if(loads.load != null)
			foreach(uint i in loads.load) {
				buffer[index++] = (byte)i;
			}
			buffer[index++] = (byte)loads.status;
			// Two bytes of driver version, followed by the build branch string.
			putUshort(driverVersion);
			serializeString(buildBranch);
			putUint(totalMemory);
			putUint(freeMemory);
			buffer[index++] = (byte)memoryInfo.status;
			buffer[index++] = (byte)clocks.count;
			if(clocks.speed != null)
			foreach(uint i in clocks.speed) {
				// Each clock speed is truncated to 16 bits.
				putUshort((ushort)i);
			}
			buffer[index++] = (byte)clocks.status;
			ushort power = (ushort)(powerUsage / 1000);
			if(powerUsage % 1000 > 500) power++;
			putUshort(power);
		}

		/// <summary>
		/// Appends the value's bytes at the cursor. Bytes that would fall past the end of the
		/// buffer are dropped instead of raising an error.
		/// </summary>
		private void putUshort(ushort value) {
			byte[] bytes = BitConverter.GetBytes(value);
			for(int i = 0; i < bytes.Length; i++) {
				if(index >= buffer.Length) break;
				buffer[index++] = bytes[i];
			}
		}

		private void putUint(uint value) {
			byte[] bytes = BitConverter.GetBytes(value);
			for(int i = 0; i < bytes.Length; i++) {
				if(index >= buffer.Length) break;
				buffer[index++] = bytes[i];
			}
		}

		private void putUlong(ulong value) {
			byte[] bytes = BitConverter.GetBytes(value);
			for(int i = 0; i < bytes.Length; i++) {
				if(index >= buffer.Length) break;
				buffer[index++] = bytes[i];
			}
		}

		/// <summary>
		/// Reads the 16-byte board number as ASCII. A failed call stores the status name as the
		/// serial instead. A missing delegate leaves serial unchanged.
		/// </summary>
		private void getSerial() {
			NvBoardInfo boardInfo = new NvBoardInfo();
			boardInfo.version = NVAPI.GPU_BOARDINFO_VER;
			boardInfo.boardNum = new byte[16];
			if (NVAPI.GPU_GetBoardInfo == null)
				return;
			NvStatus status = NVAPI.GPU_GetBoardInfo(handle, ref boardInfo);
			if(status != NvStatus.OK) {
				serial = status.ToString();
				return;
			}
			serial = Encoding.ASCII.GetString(boardInfo.boardNum);
		}

		/// <summary>
		/// Room is made for three sensors, and only the first Count entries are copied. Count
		/// starts at 0, so a failed call that leaves it untouched yields an empty sensor array.
		/// </summary>
		private void getThermalSettings() {
			thermalSettings = new ThermalSettings();
			NvGPUThermalSettings settings = new NvGPUThermalSettings();
			settings.Version = NVAPI.GPU_THERMAL_SETTINGS_VER;
			settings.Sensor = new NvSensor[3];
			settings.Count = 0;
			thermalSettings.status = NvStatus.OK;
			if (NVAPI.GPU_GetThermalSettings == null) {
				thermalSettings.status = NvStatus.NULL_DELEGATE;
				return;
			}
			thermalSettings.status = NVAPI.GPU_GetThermalSettings(handle, (int)NvThermalTarget.ALL, ref settings);
			thermalSettings.count = settings.Count;
			thermalSettings.sensors = new NvSensor[settings.Count];
			for(int i = 0; i < thermalSettings.sensors.Length; i++) {
				thermalSettings.sensors[i] = settings.Sensor[i];
			}
		}

		private void getTachReading() {
			tachReading = new TachReading();
			if(NVAPI.GPU_GetTachReading == null) {
				tachReading.status = NvStatus.NULL_DELEGATE;
				return;
			}
			uint reading;
			// The reading is stored whatever status the call returns.
			tachReading.status = NVAPI.GPU_GetTachReading(handle, out reading);
			tachReading.reading = reading;
			return;
		}

		private void getFanSpeedLevel() {
			fanSpeed = new FanSpeed();
			if(NVAPI.GPU_GetFanSpeed == null) {
				fanSpeed.status = NvStatus.NULL_DELEGATE;
				return;
			}
			// The level is written straight into the struct field through ref.
			fanSpeed.status = NVAPI.GPU_GetFanSpeed(handle, ref fanSpeed.level);
		}

		private void getVenturaState() {
			if(NVAPI.SYS_GetVenturaState == null) {
				return;
			}
			NvVenturaState state = NvVenturaState.ENABLED;
			NVAPI.SYS_GetVenturaState(ref state);
		}

		private void getVenturaPowerReading() {
			if(NVAPI.SYS_GetVenturaPowerReading == null) {
				return;
			}
			uint power = 0;
			// The system-level reading replaces powerUsage whatever the call returns.
			NVAPI.SYS_GetVenturaPowerReading(NvVenturaDevice.VENTURA_DEVICE_SYSTEM, out power);
			powerUsage = power;
		}

		private void getCoolerSettings() {
			coolerSettings = new CoolerSettings();
			NvGPUCoolerSettings settings = new NvGPUCoolerSettings();
			settings.Version = NVAPI.GPU_COOLER_SETTINGS_VER;
			// Room is made for twenty coolers, and only the first Count entries are copied.
			settings.Cooler = new NvCooler[20];
			if(NVAPI.GPU_GetCoolerSettings == null) {
				coolerSettings.status = NvStatus.NULL_DELEGATE;
				return;
			}
			coolerSettings.status = NVAPI.GPU_GetCoolerSettings(handle, (int)NvGPUCoolerTarget.ALL, ref settings);
			coolerSettings.count = settings.Count;
			coolerSettings.coolers = new NvCooler[settings.Count];
			for(int i = 0; i < coolerSettings.coolers.Length; i++) {
				coolerSettings.coolers[i] = settings.Cooler[i];
			}
		}

		/// <summary>
		/// Reports a single clock on success. Entry 0 is divided by 1000, unless entry 30 is
		/// nonzero, in which case entry 30 is divided by 2000. For example, Clock[0]=1500000 with
		/// Clock[30]=0 gives 1500, while Clock[30]=1620000 gives 810.
		/// </summary>
		private void getClocks() {
			clocks = new Clocks();
			NvClocks allClocks = new NvClocks();
			allClocks.Version = NVAPI.GPU_CLOCKS_VER;
			allClocks.Clock = new uint[288];
			if (NVAPI.GPU_GetAllClocks == null) {
				clocks.status = NvStatus.NULL_DELEGATE;
				return;
			}
			clocks.status = NVAPI.GPU_GetAllClocks(handle, ref allClocks);
			if(clocks.status == NvStatus.OK) {
				clocks.speed = new uint[1];
				clocks.speed[0] = allClocks.Clock[0] / 1000;
				if(allClocks.Clock[30] != 0) {
					clocks.speed[0] = allClocks.Clock[30] / 2000;
				}
				clocks.count = 1;
			}
		}

		/// <summary>
		/// Prefers the dynamic P-state query and falls back to the usage query only when that query
		/// fails.
		/// </summary>
		private void getLoads() {
			loads = new Loads();
			NvPStates pstates = new NvPStates();
			pstates.Version = NVAPI.GPU_PSTATES_VER;
			pstates.PStates = new NvPState[8];
			if (NVAPI.GPU_GetDynamicPstatesInfoEx == null) {
				loads.status = NvStatus.NULL_DELEGATE;
				return;
			}
			loads.status = NVAPI.GPU_GetDynamicPstatesInfoEx(handle, ref pstates);
			if(loads.status == NvStatus.OK) {
				loads.load = new uint[8];
				int i = 0;
				// Stops at the first entry that is not present. If entries 0 through 2 are present
				// and entry 3 is not, count becomes 3 and the array is trimmed to three values.
				for(; i < loads.load.Length; i++) {
					if(!pstates.PStates[i].Present) break;
					loads.load[i] = (uint)pstates.PStates[i].Percentage;
				}
				loads.count = (uint)i;
				Array.Resize(ref loads.load, i);
				return;
			}
			if(NVAPI.GPU_GetUsages == null) {
				loads.status = NvStatus.NULL_DELEGATE;
				return;
			}
			NvUsages usages = new NvUsages();
			usages.Version = NVAPI.GPU_USAGES_VER;
			usages.Usage = new uint[33];
			loads.status = NVAPI.GPU_GetUsages(handle, ref usages);
			if(loads.status == NvStatus.OK) {
				// The fallback always yields three loads, taken from usage entries 2, 6 and 10.
				loads.load = new uint[3];
				loads.load[0] = usages.Usage[2];
				loads.load[1] = usages.Usage[6];
				loads.load[2] = usages.Usage[10];
				loads.count = 3;
			}
		}

		/// <summary>
		/// The status ends up reflecting the last step reached. That can be a missing driver-memory
		/// delegate or a missing display handle even when the frame buffer size was read.
		/// </summary>
		private void getMemoryInfo() {
			memoryInfo = new MemoryInfo();
			if (NVAPI.GPU_GetPhysicalFrameBufferSize == null) {
				memoryInfo.status = NvStatus.NULL_DELEGATE;
				return;
			}
			memoryInfo.status = NVAPI.GPU_GetPhysicalFrameBufferSize(handle, out totalMemory);
			freeMemory = totalMemory;
			if (NVAPI.GetDisplayDriverMemoryInfo == null) {
				memoryInfo.status = NvStatus.NULL_DELEGATE;
				return;
			}
			if (displayHandle.ptr == IntPtr.Zero) {
				memoryInfo.status = NvStatus.EXPECTED_DISPLAY_HANDLE;
				return;
			}
			memoryInfo.info.Version = NVAPI.GPU_MEMORY_INFO_VER;
			memoryInfo.info.Values = new uint[5];
			memoryInfo.status = NVAPI.GetDisplayDriverMemoryInfo(displayHandle, ref memoryInfo.info);
			if (memoryInfo.status == NvStatus.OK) {
				totalMemory = memoryInfo.info.Values[(int)NVAPI.NV_DISPLAY_DRIVER_MEMORY_INFO.TOTAL_AVAILABLE];
				freeMemory = memoryInfo.info.Values[(int)NVAPI.NV_DISPLAY_DRIVER_MEMORY_INFO.CURRENT_AVAILABLE];
			}
		}

		private void getVoltages() {
			voltages = new Voltages();
			voltages.info.version = NVAPI.GPU_VOLTAGES_VER;
			if (NVAPI.GPU_GetVoltages == null) {
				voltages.status = NvStatus.NULL_DELEGATE;
				return;
			}
			voltages.status = NVAPI.GPU_GetVoltages(handle, ref voltages.info);
		}

		/// <summary>
		/// Returns the value from the last out argument and discards the other three. It returns
		/// UInt32.MaxValue when the delegate is missing, and the call's status is ignored.
		/// </summary>
		private uint getDeviceId() {
			uint result = UInt32.MaxValue;
			if (NVAPI.GPU_GetPCIIdentifiers == null)
				return result;
			uint DeviceId, SubSystemId, RevisionId;
			NVAPI.GPU_GetPCIIdentifiers(this.handle, out DeviceId, out SubSystemId, out RevisionId, out result);
			return result;
		}


		/// <summary>
		/// Each result struct pairs its values with the status of the call that filled them, so
		/// serialization can report a failure next to the default values.
		/// </summary>
		[Serializable]
		internal struct ThermalSettings {
			internal uint count;
			internal NvSensor[] sensors;
			internal NvStatus status;
		}

		[Serializable]
		internal struct TachReading {
			internal uint reading;
			internal NvStatus status;
		}

		[Serializable]
		internal struct CoolerSettings {
			internal uint count;
			internal NvCooler[] coolers;
			internal NvStatus status;
		}

		[Serializable]
		internal struct Loads {
			internal uint count;
			internal uint[] load;
			internal NvStatus status;
		}

		[Serializable]
		internal struct MemoryInfo {
			internal NvMemoryInfo info;
			internal NvStatus status;
		}

		[Serializable]
		internal struct Clocks {
			internal uint count;
			internal uint[] speed;
			internal NvStatus status;
		}

		[Serializable]
		internal struct Voltages {
			internal NvGPUPerfVoltages info;
			internal NvStatus status;
		}

		[Serializable]
		internal struct FanSpeed {
			internal NvEventLevel level;
			internal NvStatus status;
		}

		/// <summary>
		/// The NVML-side structs record nvmlReturn_t codes instead of NvStatus.
		/// </summary>
		[Serializable]
		private struct Memory {
			internal nvml.nvmlMemory_t nvmlMemory;
			internal nvmlReturn_t status;
		}

		[Serializable]
		private struct TemperatureSensor {
			internal uint temp;
			internal nvmlTemperatureSensors_t sensorType;
			internal nvmlReturn_t status;
		}

		[Serializable]
		private struct Utilization {
			internal nvml.nvmlUtilization_t nvmlUtilization;
			internal nvmlReturn_t status;
		}

		[Serializable]
		private struct Fan {
			internal int speed;
			internal nvmlReturn_t status;
		}

		[Serializable]
		internal struct Clock {
			internal uint speed;
			internal nvmlReturn_t status;
		}

		internal void nvmlUpdate() {
			// The return code is overwritten below without being checked. On failure, the driver
			// models keep whatever the call wrote.
			nvmlReturn_t ret = nvml.nvmlDeviceGetDriverModel(this.device, out this.currentDriverModel, out this.pendingDriverModel);
			
			// Each pass replaces temperatureSensor, so only the reading for the last enum value
			// survives.
			foreach(nvmlTemperatureSensors_t sensor in Enum.GetValues(typeof(nvmlTemperatureSensors_t))) {
				this.temperatureSensor = new TemperatureSensor();
				this.temperatureSensor.sensorType = sensor;
				this.temperatureSensor.status = nvml.nvmlDeviceGetTemperature(this.device, sensor, out this.temperatureSensor.temp);
			}

			fan = new Fan();
			this.fan.status = nvml.nvmlDeviceGetFanSpeed(this.device, out this.fan.speed);
			this.utilization = new Utilization();
			this.utilization.status = nvml.nvmlDeviceGetUtilizationRates(this.device, ref this.utilization.nvmlUtilization);
			this.memory = new Memory();
			this.memory.status = nvml.nvmlDeviceGetMemoryInfo(this.device, ref this.memory.nvmlMemory);
			ret = nvml.nvmlDeviceGetPowerUsage(this.device, out this.powerUsage);
			// A new StringBuilder has a default capacity of 16, which is passed as the buffer
			// length. The same builder is reused for all three InfoROM queries.
			StringBuilder infoRom = new StringBuilder();
			ret = nvml.nvmlDeviceGetInforomVersion(this.device, nvmlInforomObject_t.NVML_INFOROM_OEM, infoRom, (uint)infoRom.Capacity);
			// Each InfoROM string is stored only on success, so a failed query keeps the earlier
			// value.
			if(ret == nvmlReturn_t.NVML_SUCCESS) this.infoRomOEM = infoRom.ToString();
			ret = nvml.nvmlDeviceGetInforomVersion(this.device, nvmlInforomObject_t.NVML_INFOROM_ECC, infoRom, (uint)infoRom.Capacity);
			if(ret == nvmlReturn_t.NVML_SUCCESS) this.infoRomECC = infoRom.ToString();
			ret = nvml.nvmlDeviceGetInforomVersion(this.device, nvmlInforomObject_t.NVML_INFOROM_POWER, infoRom, (uint)infoRom.Capacity);
			if(ret == nvmlReturn_t.NVML_SUCCESS) this.infoRomPower = infoRom.ToString();
			this.clock = new Clock();
			clock.status = nvml.nvmlDeviceGetClockInfo(this.device, nvmlClockType_t.NVML_CLOCK_CORE, out clock.speed);
		}

		/// <summary>
		/// Used in the bus and slot warnings to identify the GPU.
		/// </summary>
		public override string ToString() {
			return this.name + " " + this.bus + " " + this.slot + " " + this.apiVersion;
		}
	}
}
