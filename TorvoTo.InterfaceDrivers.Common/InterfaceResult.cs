/*
 * Outcome codes of IInterface calls. Success and ERROR_OK share zero, and the remaining members
 * count up from one.
 */
namespace TorvoTo.InterfaceDrivers.Common
{
    public enum InterfaceResult
    {
        Success = 0,
        ERROR_OK = Success,
        Failure,
        ReadTimeout,
        ERROR_CHANNEL_CLAIM_FAILED,
        ERROR_CHANNEL_ALREADY_CLAIMED,
        ERROR_CHANNEL_NOT_OPEN,
        ERROR_CHANNEL_NOT_CLAIMED,
        ERROR_NOT_CONNECTED
    }
}
