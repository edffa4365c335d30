namespace com.ixleria.allerel
{
    /// <summary>
    /// Values are passed to native NVML calls as integers, so each member must keep its numeric
    /// value; renumbering or reordering breaks the calls.
    /// </summary>
    enum nvmlTemperatureSensors_t
    {
        NVML_TEMPERATURE_GPU = 0
    }

    enum nvmlClockType_t
    {
        NVML_CLOCK_CORE = 0,
        NVML_CLOCK_SM = 1,
        NVML_CLOCK_MEM = 2
    }
    enum nvmlEccBitType_t
    {
        NVML_SINGLE_BIT_ECC = 0,
        NVML_DOUBLE_BIT_ECC = 1
    }
    enum nvmlEccCounterType_t
    {
        NVML_VOLATILE_ECC = 0,
        NVML_AGGREGATE_ECC = 1
    }
    enum nvmlInforomObject_t
    {
        NVML_INFOROM_OEM = 0,
        NVML_INFOROM_ECC = 1,
        NVML_INFOROM_POWER = 2
    }
    enum nvmlEnableState_t
    {
        NVML_FEATURE_DISABLED = 0,
        NVML_FEATURE_ENABLED = 1
    }
    enum nvmlDriverModel_t
    {
        NVML_DRIVER_WDDM = 0,
        NVML_DRIVER_WDM = 1,
        /// <summary>
        /// Negative value lies outside the native driver-model range and marks a model that could
        /// not be read.
        /// </summary>
        UNKNOWN = -1
    }
    enum nvmlComputeMode_t
    {
        NVML_COMPUTEMODE_DEFAULT = 0,
        NVML_COMPUTEMODE_EXCLUSIVE_THREAD = 1,
        NVML_COMPUTEMODE_PROHIBITED = 2,
        NVML_COMPUTEMODE_EXCLUSIVE_PROCESS = 3
    }
}
