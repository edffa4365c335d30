/*
 * Declares an empty internal class named mic in the common namespace.
 */
namespace com.ixleria.allerel.common
{
    class mic
    {
    }
}
