/*
 * Drives the output coils of a relay board through a Modbus RTU master, addressing coils from 0 up
 * to the configured output count. Each operation starts with a success response. If the master
 * reports that the write failed, it swaps in a response carrying the master's error detail. Any
 * thrown exception is logged through the optional serial log and returned as an error response.
 */
using ModbusLink.Core;
using ModbusLink.SerialPort;
using System;
using System.Threading.Tasks;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.DataCollection
{
    public class ZSTechnology_Relay
    {
        private readonly ISerialPortLog _log;
        private readonly IModbusRtuMaster _modbusRtuService;
        private readonly uint _inputRelayCount;
        private readonly uint _outputRelayCount;
        private readonly bool[] _inputRelayStatus;
        /// <summary>
        /// The log may be omitted, since every use goes through a null-conditional call. The input
        /// relay count only sizes the status array.
        /// </summary>
        public ZSTechnology_Relay(IModbusRtuMaster modbusRtuService, uint inputRelayCount, uint outputRelayCount, ISerialPortLog? log = null)
        {
            _log = log!;
            _modbusRtuService = modbusRtuService;
            _inputRelayCount = inputRelayCount;
            _outputRelayCount = outputRelayCount;
            _inputRelayStatus = new bool[inputRelayCount];
        }

        public async Task<BaseResponse> CloseAllRelay(byte deviceSlaveId)
        {
            BaseResponse result = new("关闭所有继电器成功");
            try
            {
                // Holds one false per output relay, so with 8 relays a single request clears coils
                // 0 through 7.
                bool[] values = new bool[_outputRelayCount];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = false;
                }
                var response = await _modbusRtuService.WriteCoils(new ModbusRequest<bool>(deviceSlaveId, 0, values));
                if (!response.IsSuccess)
                {
                    // The master's own error detail is kept, and the text adds which slave failed.
                    result = new(response.ResponseErrorDetail, $"关闭{deviceSlaveId}所有继电器失败");
                }
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and returned inside the response instead of being
                // rethrown.
                _log?.SerialPortError($"关闭{deviceSlaveId}所有继电器异常：{ex.Message}");
                return new(ex, "关闭所有继电器异常");
            }
        }

        public async Task<BaseResponse> OperateSingleRelay(byte deviceSlaveId, byte relayIndex, bool isOpen)
        {
            string openStr = isOpen ? "打开" : "关闭";
            BaseResponse result = new($"操作{openStr}继电器{relayIndex}成功");
            try
            {
                // The range check runs before any bus traffic. With 8 output relays, indexes 0 to
                // 7 pass, and 8 returns an error response with an empty message.
                if (relayIndex < 0 || relayIndex >= _outputRelayCount)
                {
                    return new(new Exception($"继电器索引{relayIndex}超出范围"), "");
                }
                // Writes a one-element coil array at the address equal to relayIndex.
                var response = await _modbusRtuService.WriteCoils(new ModbusRequest<bool>(deviceSlaveId, relayIndex, new bool[] { isOpen }));
                if (!response.IsSuccess)
                {
                    result = new(response.ResponseErrorDetail, $"操作{openStr}{deviceSlaveId}继电器{relayIndex}失败");
                }
                return result;
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"操作{openStr}{deviceSlaveId}继电器{relayIndex}异常：{ex.Message}");
                return new(ex, $"操作{openStr}继电器{relayIndex}异常");
            }
        }

        public async Task<BaseResponse> OperateBatchRelay(byte deviceSlaveId, byte startRelayIndex, bool[] values)
        {
            BaseResponse result = new("批量操作继电器成功");
            try
            {
                if (startRelayIndex < 0 || startRelayIndex >= _outputRelayCount)
                {
                    return new(new Exception($"继电器索引{startRelayIndex}超出范围"), "");
                }
                // The start index is already below the count, so the unsigned subtraction cannot
                // wrap. With 16 relays and a start of 10, up to 6 values are accepted and 7 are
                // rejected.
                if (values.Length > _outputRelayCount - startRelayIndex)
                {
                    return new(new Exception($"批量操作继电器{deviceSlaveId}失败，输入数组长度{values.Length}与输出继电器数量{_outputRelayCount - startRelayIndex}不匹配"), "");
                }
                var response = await _modbusRtuService.WriteCoils(new ModbusRequest<bool>(deviceSlaveId, startRelayIndex, values));
                if (!response.IsSuccess)
                {
                    result = new(response.ResponseErrorDetail, $"批量操作{deviceSlaveId}继电器失败");
                }
                return result;
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"批量操作继电器异常：{ex.Message}");
                return new(ex, $"批量操作继电器异常");
            }
        }
    }
}
