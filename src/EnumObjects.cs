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
    /// <summary>
    /// NVML return codes with NVML's own numbers, since native calls return them as an int.
    /// NVML_LIBRARY_NOT_FOUND is the name the callers use when the library cannot be loaded; it is
    /// an alias of NVML_ERROR_LIBRARY_NOT_FOUND, so a status byte means the same either way.
    /// </summary>
    enum nvmlReturn_t
    {
        NVML_SUCCESS = 0,
        NVML_ERROR_UNINITIALIZED = 1,
        NVML_ERROR_INVALID_ARGUMENT = 2,
        NVML_ERROR_NOT_SUPPORTED = 3,
        NVML_ERROR_NO_PERMISSION = 4,
        NVML_ERROR_ALREADY_INITIALIZED = 5,
        NVML_ERROR_NOT_FOUND = 6,
        NVML_ERROR_INSUFFICIENT_SIZE = 7,
        NVML_ERROR_INSUFFICIENT_POWER = 8,
        NVML_ERROR_DRIVER_NOT_LOADED = 9,
        NVML_ERROR_TIMEOUT = 10,
        NVML_ERROR_IRQ_ISSUE = 11,
        NVML_ERROR_LIBRARY_NOT_FOUND = 12,
        NVML_LIBRARY_NOT_FOUND = NVML_ERROR_LIBRARY_NOT_FOUND,
        NVML_ERROR_FUNCTION_NOT_FOUND = 13,
        NVML_ERROR_CORRUPTED_INFOROM = 14,
        NVML_ERROR_GPU_IS_LOST = 15,
        NVML_ERROR_RESET_REQUIRED = 16,
        NVML_ERROR_OPERATING_SYSTEM = 17,
        NVML_ERROR_LIB_RM_VERSION_MISMATCH = 18,
        NVML_ERROR_IN_USE = 19,
        NVML_ERROR_MEMORY = 20,
        NVML_ERROR_NO_DATA = 21,
        NVML_ERROR_UNKNOWN = 999
    }
    /// <summary>
    /// ADL return codes with ADL's own numbers (positive: done with a remark, negative: failed).
    /// The last three are this program's own failures, set before ADL could answer; they are
    /// negative and outside ADL's range, also once cast to a byte.
    /// </summary>
    enum adlReturnCode
    {
        ADL_OK_WAIT = 4,
        ADL_OK_RESTART = 3,
        ADL_OK_MODE_CHANGE = 2,
        ADL_OK_WARNING = 1,
        ADL_OK = 0,
        ADL_ERR = -1,
        ADL_ERR_NOT_INIT = -2,
        ADL_ERR_INVALID_PARAM = -3,
        ADL_ERR_INVALID_PARAM_SIZE = -4,
        ADL_ERR_INVALID_ADL_IDX = -5,
        ADL_ERR_INVALID_CONTROLLER_IDX = -6,
        ADL_ERR_INVALID_DIPLAY_IDX = -7,
        ADL_ERR_NOT_SUPPORTED = -8,
        ADL_ERR_NULL_POINTER = -9,
        ADL_ERR_DISABLED_ADAPTER = -10,
        ADL_ERR_INVALID_CALLBACK = -11,
        ADL_ERR_RESOURCE_CONFLICT = -12,
        ADL_ERR_SET_INCOMPLETE = -20,
        ADL_ERR_NO_XDISPLAY = -21,
        ADL_ERR_CALL_TO_INCOMPATIABLE_DRIVER = -22,
        ADL_ERR_NO_ADMINISTRATOR_PRIVILEGES = -23,
        ADL_ERR_FEATURESYNC_NOT_STARTED = -24,
        ADL_ERR_INVALID_POWER_STATE = -25,
        /// <summary>
        /// No ADL call has answered yet.
        /// </summary>
        ADL_UNKNOWN = -100,
        /// <summary>
        /// The ADL library could not be loaded.
        /// </summary>
        ATIADL_LIBRARY_MISSING = -101,
        /// <summary>
        /// The ADL library lacks an entry point that was called.
        /// </summary>
        ADL_ENTRYPOINT_EXCEPTION = -102
    }
}
