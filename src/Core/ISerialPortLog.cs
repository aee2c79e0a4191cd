using System;

namespace SyneZo.Core.Interfaces
{
    /// <summary>
    /// 串口日志接口，由调用方实现并传入驱动
    /// </summary>
    public interface ISerialPortLog
    {
        /// <summary>
        /// 记录收发信息
        /// </summary>
        void SerialPortInfo(string message);

        /// <summary>
        /// 记录警告
        /// </summary>
        void SerialPortWarn(string message);

        /// <summary>
        /// 记录错误
        /// </summary>
        void SerialPortError(string message, Exception exception = null);
    }
}
