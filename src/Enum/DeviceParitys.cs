/*
 * Parity options that can be selected for a device's serial connection.
 */
using System;
using RJCP.IO.Ports;

namespace SyneZo.DataCollection.Enum
{
    /// <summary>
    /// 串口校验类型
    /// </summary>
    public enum DeviceParitys
    {
        None = 0,
        Odd = 1,
        Even = 2
    }
}
