/*
 * Declares Phi as a serializable GPU subtype with no members of its own.
 */
using System;

namespace com.ixleria.allerel {
    [Serializable]
    class Phi : GPU {
    }
}
