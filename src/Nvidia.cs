using System;

namespace com.ixleria.allerel
{
    /// <summary>
    /// The NVAPI scanner that cvacs registers as "nvidiaServer"; the agent reaches it over IPC and
    /// gets the GPUs back by value.
    /// </summary>
    class Nvidia : MarshalByRefObject
    {
        private nvidiaGPU[] gpus = new nvidiaGPU[0];

        /// <summary>
        /// Reads every physical GPU. The first use of NVAPI loads and initializes the library;
        /// when that failed, its delegates are null.
        /// </summary>
        public NvStatus scan()
        {
            if (NVAPI.EnumPhysicalGPUs == null)
                return NvStatus.NULL_DELEGATE;
            NvPhysicalGpuHandle[] handles = new NvPhysicalGpuHandle[NVAPI.MAX_PHYSICAL_GPUS];
            int count;
            NvStatus status = NVAPI.EnumPhysicalGPUs(handles, out count);
            nvidiaGPU[] found = new nvidiaGPU[status == NvStatus.OK ? count : 0];
            NvDisplayHandle[] displays = getDisplays(handles, found.Length);
            for (int i = 0; i < found.Length; i++)
            {
                found[i] = new nvidiaGPU(i, handles[i]);
                found[i].update(displays[i]);
            }
            gpus = found;
            return status;
        }

        /// <summary>
        /// The last scan's GPUs.
        /// </summary>
        public nvidiaGPU[] getGPUs()
        {
            return gpus;
        }

        /// <summary>
        /// Each GPU's first display handle; a default (zero) handle where it drives no display.
        /// </summary>
        private static NvDisplayHandle[] getDisplays(NvPhysicalGpuHandle[] handles, int count)
        {
            NvDisplayHandle[] displays = new NvDisplayHandle[count];
            if (NVAPI.EnumNvidiaDisplayHandle == null || NVAPI.GetPhysicalGPUsFromDisplay == null)
                return displays;
            NvDisplayHandle display;
            // The enumeration ends with END_ENUMERATION.
            for (int d = 0; NVAPI.EnumNvidiaDisplayHandle(d, out display) == NvStatus.OK; d++)
            {
                NvPhysicalGpuHandle[] driving = new NvPhysicalGpuHandle[NVAPI.MAX_PHYSICAL_GPUS];
                int n;
                if (NVAPI.GetPhysicalGPUsFromDisplay(display, driving, out n) != NvStatus.OK)
                    continue;
                for (int j = 0; j < n; j++)
                    for (int i = 0; i < count; i++)
                        if (handles[i].ptr == driving[j].ptr && displays[i].ptr == IntPtr.Zero)
                            displays[i] = display;
            }
            return displays;
        }
    }
}
