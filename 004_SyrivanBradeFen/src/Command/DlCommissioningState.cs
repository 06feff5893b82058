/*
 * InProgress is 0x00 and Success 0x01; every failure code has bit 0x80 set, from 0x80 to 0x83.
 */
namespace Syrivan.BradeFen.Command
{
    public enum DlCommissioningState
    {
        InProgress = 0x00,
        Success = 0x01,
        FailureNotFound = 0x80,
        FailureUnsupportedDevice = 0x81,
        FailureUnresponsive = 0x82,
        FailureConfigurationError = 0x83,
    }
}
