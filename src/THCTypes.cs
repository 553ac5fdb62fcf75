using ZennoRix.Devices;
namespace ZennoRix.THC
{
    /// <summary>
    /// State of a THCControl session. Closed is the default, so a new instance can connect.
    /// </summary>
    public enum ConnectionState
    {
        Closed,
        Connect,
        Online,
        CloseSession
    }

    /// <summary>
    /// Command codes written into byte 4 of every packet sent to the board.
    /// </summary>
    public enum Commands : byte
    {
        CMD_DISCOVER = 1,
        CMD_CHANGE_IP = 2,
        CMD_CONTROL = 3,
        CMD_BOOTLOADER = 4,
        CMD_CALIBRATION_TAB_SET = 5,
        CMD_CALIBRATION = 6,
        CMD_SET_VOLTAGE = 7,
        CMD_CALIBRATION_GET = 8,
        CMD_SUBSCRIBE = 9,
        CMD_UNSUBSCRIBE = 10
    }

    public delegate void ReceiveDataDelegate(THCData a_data);
    public delegate void ReceiveCalibrationDelegate(THCCalibrationData a_data);
    public delegate void ReceiveIdentDelegate(IPDevDescr a_device);
    public delegate void ReaderDelegate(THCControl a_instance);
}
