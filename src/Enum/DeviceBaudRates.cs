using System;

namespace SyneZo.DataCollection.Enum
{
    /// <summary>
    /// Each value equals its baud rate, so a cast to int gives the number the serial port expects
    /// directly.
    /// </summary>
    public enum DeviceBaudRates
    {
        /// <summary>
        /// 波特率：1200
        /// </summary>
        BR1200 = 1200,
        /// <summary>
        /// 波特率：2400
        /// </summary>
        BR2400 = 2400,
        /// <summary>
        /// 波特率：4800
        /// </summary>
        BR4800 = 4800,
        /// <summary>
        /// 波特率：9600
        /// </summary>
        BR9600 = 9600,
        /// <summary>
        /// 波特率：19200
        /// </summary>
        BR19200 = 19200,
        /// <summary>
        /// 波特率：38400
        /// </summary>
        BR38400 = 38400,
        /// <summary>
        /// 波特率：57600
        /// </summary>
        BR57600 = 57600,
        /// <summary>
        /// 波特率：115200
        /// </summary>
        BR115200 = 115200
    }
}
