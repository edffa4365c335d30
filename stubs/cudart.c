// Stand-in for the CUDA runtime library (libcudart.so): only
// cudaRuntimeGetVersion, answering the described runtime version (hw.c,
// "system cuda_runtime=", 0 when none is described).
#include "hw.h"

int cudaRuntimeGetVersion(int *version)
{
    if (!version)
        return 1;   // cudaErrorInvalidValue
    *version = hw_int(hw_get()->kv, "cuda_runtime", 0);
    return 0;       // cudaSuccess
}
