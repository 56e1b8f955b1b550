/*
 * Plain enum of three biometry states, numbered 0, 1 and 2 in declaration order.
 */
namespace WebSigner.Settings
{
    public enum BiometryStatus
    {
        BiometryNotAvailable,
        BiometryReady,
        BiometryNotAllowed
    }
}
