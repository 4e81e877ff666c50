/*
 * Lists result codes for device operations: zero means success, and each failure has its own fixed
 * value from 1 to 12.
 */
namespace DeviceResultCodes
{
    internal enum DeviceResultCode
    {
        SUCCESS = 0,
        OPEN_DEVICE_FAILED = 1,
        FIND_DEVICE_FAILED = 2,
        INVALID_PARAMETER = 3,
        INVALID_BLOCK_NUMBER = 4,
        HARDWARE_COMMUNICATE_ERROR = 5,
        INVALID_PASSWORD = 6,
        ACCESS_DENIED = 7,
        ALREADY_OPENED = 8,
        ALLOCATE_MEMORY_FAILED = 9,
        INVALID_UPDATE_PACKAGE = 10,
        SYN_ERROR = 11,
        OTHER_ERROR = 12,
    }
}
