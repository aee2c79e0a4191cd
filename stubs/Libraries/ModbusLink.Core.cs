// 本文件是外部库 ModbusLink（ModbusLink.Core 命名空间）在本仓库中的替代品：只含本库调用的成员。
using System;
using System.Threading.Tasks;

namespace ModbusLink.Core
{
    /// <summary>
    /// Modbus RTU 主站。寄存器类型 T 按大小占 1 或 2 个寄存器，32 位值高字在前
    /// </summary>
    public interface IModbusRtuMaster
    {
        Task<ModbusResponse<bool>> ReadCoils(ModbusRequest<bool> request);

        Task<ModbusResponse<bool>> WriteCoils(ModbusRequest<bool> request);

        Task<ModbusResponse<T>> ReadHoldingRegisters<T>(ModbusRequest<T> request) where T : unmanaged;

        Task<ModbusResponse<T>> ReadInputRegisters<T>(ModbusRequest<T> request) where T : unmanaged;

        Task<ModbusResponse<T>> WriteHoldingRegisters<T>(ModbusRequest<T> request) where T : unmanaged;
    }

    /// <summary>
    /// 请求：写入时带数据，读取时带值的个数
    /// </summary>
    public class ModbusRequest<T>
    {
        public ModbusRequest(byte deviceAddress, ushort startAddress, T[] data)
        {
            DeviceAddress = deviceAddress;
            StartAddress = startAddress;
            Data = data;
            Count = data.Length;
        }

        private ModbusRequest(byte deviceAddress, ushort startAddress, int count)
        {
            DeviceAddress = deviceAddress;
            StartAddress = startAddress;
            Count = count;
        }

        /// <summary>
        /// 读取请求，count 为 T 值的个数
        /// </summary>
        public static ModbusRequest<T> ReadCreate(byte deviceAddress, ushort startAddress, int count) => new ModbusRequest<T>(deviceAddress, startAddress, count);

        public byte DeviceAddress { get; }

        public ushort StartAddress { get; }

        public int Count { get; }

        public T[] Data { get; }
    }

    /// <summary>
    /// 应答：失败时带信息与异常，不会抛出
    /// </summary>
    public class ModbusResponse<T>
    {
        public ModbusResponse(T[] data)
        {
            IsSuccess = true;
            Data = data;
        }

        public ModbusResponse(Exception exception)
        {
            Exception = exception;
            Message = $"Modbus 通讯失败：{exception.Message}";
        }

        public bool IsSuccess { get; }

        public T[] Data { get; }

        public string Message { get; }

        public Exception Exception { get; }
    }
}
