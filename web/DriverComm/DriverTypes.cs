/*
 * Byte codes naming driver and server kinds; a frame's first header byte carries the code in its
 * low four bits.
 */
using System;

namespace DriverComm
{
    [FlagsAttribute]
    public enum DriverTypes : byte
    {
        DRIVER_LNS = 0,
        DRIVER_BACNET = 0x01,
        DRIVER_MODBUS = 0x02,
        SERVER_LNS = 0x03,
        SERVER_BACNET = 0x04,
        SERVER_MODBUS = 0x05,
        DEVICE_MANAGER = 0x06,
        DRIVER_MASK = 0x0f
    };
}
