/*
 * Drives a Modbus RTU relay board. Input states are read from input registers starting at address
 * 0, and outputs are switched by writing coils starting at address 0. The constructor's counts fix
 * how many input registers a read fetches and bound every output index the single and batch
 * methods accept. Each method returns a BaseResponse instead of throwing: protocol failures carry
 * the master's exception, and caught exceptions are logged with their message text only.
 */
using ModbusLink.Core;
using System;
using System.Threading.Tasks;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.DataCollection
{
    /// <summary>
    /// 继电器控制器
    /// </summary>
    public class ZSTechnology_Relay
    {
        private readonly ISerialPortLog? _log;
        private readonly IModbusRtuMaster _modbusRtuService;
        /// <summary>
        /// The number of input registers fetched by each ReadInputRelayState call.
        /// </summary>
        private readonly uint _inputRelayCount;
        /// <summary>
        /// The upper bound for output coil indexes and the default coil count when closing all
        /// relays.
        /// </summary>
        private readonly uint _outputRelayCount;

        public ZSTechnology_Relay(IModbusRtuMaster modbusRtuService, uint inputRelayCount, uint outputRelayCount, ISerialPortLog? log = null)
        {
            _log = log;
            _modbusRtuService = modbusRtuService;
            _inputRelayCount = inputRelayCount;
            _outputRelayCount = outputRelayCount;
        }

        /// <summary>
        /// 读取输入继电器状态
        /// </summary>
        /// <returns></returns>
        public async Task<BaseResponse<bool[]>> ReadInputRelayState(byte deviceSlaveId)
        {
            try
            {
                if (_inputRelayCount == 0)
                {
                    // With no configured inputs, an empty, successful array is returned without
                    // any request.
                    return new BaseResponse<bool[]>([], "读取输入继电器状态成功");
                }

                // Input state is read as one 16-bit register per relay rather than as discrete
                // inputs.
                var response = await _modbusRtuService.ReadInputRegisters<ushort>(ModbusRequest<ushort>.ReadCreate(deviceSlaveId, 0, (int)_inputRelayCount));

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    // The failure message names the slave id instead of passing on the master's
                    // message.
                    return new BaseResponse<bool[]>(null, response.Exception, $"读取{deviceSlaveId}输入继电器状态失败");
                }

                var inputRelayState = response.Data;

                bool[] inputRelayStateArray = new bool[inputRelayState.Length];
                for (int i = 0; i < inputRelayState.Length; i++)
                {
                    // Any nonzero register counts as on, so 0x0001 and 0xFF00 both become true.
                    inputRelayStateArray[i] = inputRelayState[i] != 0;
                }

                return new BaseResponse<bool[]>(inputRelayStateArray, "读取输入继电器状态成功");
            }
            catch (Exception ex)
            {
                // Only the message text is logged, with null passed as the exception, but the
                // exception is still returned in the response.
                _log?.SerialPortError($"读取{deviceSlaveId}输入继电器状态异常：{ex.Message}", null);
                return new BaseResponse<bool[]>(null, ex, "读取输入继电器状态异常");
            }
        }

        /// <summary>
        /// 关闭所有继电器
        /// </summary>
        /// <returns></returns>
        public async Task<BaseResponse> CloseAllRelay(byte deviceSlaveId)
        {
            BaseResponse result = new BaseResponse("关闭所有继电器成功");

            try
            {
                // One false per configured output, so all coils from address 0 are switched off in
                // a single WriteCoils request.
                bool[] outputRelayArray = new bool[_outputRelayCount];

                for (int i = 0; i < outputRelayArray.Length; i++)
                {
                    outputRelayArray[i] = false;
                }

                var response = await _modbusRtuService.WriteCoils(new ModbusRequest<bool>(deviceSlaveId, 0, outputRelayArray));

                if (!response.IsSuccess)
                {
                    // A failed write here is not logged, only returned.
                    result = new BaseResponse(response.Exception, $"关闭{deviceSlaveId}所有继电器失败");
                }

                return result;
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"关闭{deviceSlaveId}所有继电器异常：{ex.Message}", null);
                return new BaseResponse(ex, "关闭所有继电器异常");
            }
        }

        /// <summary>
        /// 关闭所有继电器
        /// </summary>
        /// <param name="relayCount">重载继电器数量</param>
        /// <returns></returns>
        public async Task<BaseResponse> CloseAllRelay(byte deviceSlaveId, uint relayCount)
        {
            BaseResponse result = new BaseResponse("关闭所有继电器成功");

            try
            {
                // A relayCount of 0 falls back to the configured output count; any other value is
                // used as given, without checking it against that count.
                if (relayCount == 0)
                    relayCount = _outputRelayCount;

                bool[] outputRelayArray = new bool[relayCount];

                for (int i = 0; i < outputRelayArray.Length; i++)
                {
                    outputRelayArray[i] = false;
                }

                var response = await _modbusRtuService.WriteCoils(new ModbusRequest<bool>(deviceSlaveId, 0, outputRelayArray));

                if (!response.IsSuccess)
                {
                    result = new BaseResponse(response.Exception, $"关闭{deviceSlaveId}所有继电器失败");
                }

                return result;
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"关闭{deviceSlaveId}所有继电器异常：{ex.Message}", null);
                return new BaseResponse(ex, "关闭所有继电器异常");
            }
        }

        /// <summary>
        /// 操作单个继电器
        /// </summary>
        /// <param name="deviceSlaveId"></param>
        /// <param name="relayIndex"></param>
        /// <param name="isOpen"></param>
        /// <returns></returns>
        public async Task<BaseResponse> OperateSingleRelay(byte deviceSlaveId, byte relayIndex, bool isOpen)
        {
            string openStr = isOpen ? "打开" : "关闭";

            BaseResponse result = new BaseResponse($"操作{openStr}继电器{relayIndex}成功");

            try
            {
                // relayIndex is a byte, so only the upper bound matters: with 8 outputs, indexes 0
                // to 7 pass and 8 is rejected before any request.
                if (relayIndex < 0 || relayIndex >= _outputRelayCount)
                {
                    return new BaseResponse(new Exception($"继电器索引{relayIndex}超出范围"), "");
                }

                // The one-element array writes just the coil at relayIndex.
                var response = await _modbusRtuService.WriteCoils(new ModbusRequest<bool>(deviceSlaveId, relayIndex, [isOpen]));

                if (!response.IsSuccess)
                {
                    result = new BaseResponse(response.Exception, $"操作{openStr}{deviceSlaveId}继电器{relayIndex}失败");
                }

                return result;
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"操作{openStr}{deviceSlaveId}继电器{relayIndex}异常：{ex.Message}", null);
                return new BaseResponse(ex, $"操作{openStr}继电器{relayIndex}异常");
            }
        }

        /// <summary>
        /// 操作批量继电器
        /// </summary>
        /// <param name="deviceSlaveId"></param>
        /// <param name="startRelayIndex"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public async Task<BaseResponse> OperateBatchRelay(byte deviceSlaveId, byte startRelayIndex, bool[] values)
        {
            BaseResponse result = new BaseResponse("批量操作继电器成功");

            try
            {
                if (startRelayIndex < 0 || startRelayIndex >= _outputRelayCount)
                {
                    return new BaseResponse(new Exception($"继电器索引{startRelayIndex}超出范围"), "");
                }

                // The batch must fit between the start index and the last output: with 8 outputs
                // and start 5, up to 3 values are accepted and 4 are rejected. The subtraction
                // cannot wrap because the previous check keeps startRelayIndex below the count,
                // and an empty array passes both checks.
                if (values.Length > _outputRelayCount - startRelayIndex)
                {
                    return new BaseResponse(new Exception($"批量操作继电器{deviceSlaveId}失败，输入数组长度{values.Length}与输出继电器数量{_outputRelayCount - startRelayIndex}不匹配"), "");
                }

                var response = await _modbusRtuService.WriteCoils(new ModbusRequest<bool>(deviceSlaveId, startRelayIndex, values));

                if (!response.IsSuccess)
                {
                    result = new BaseResponse(response.Exception, $"批量操作{deviceSlaveId}继电器失败");
                }

                return result;
            }
            catch (Exception ex)
            {
                // A null values array throws on Length and is reported here as a failed response.
                _log?.SerialPortError($"批量操作继电器异常：{ex.Message}", null);
                return new BaseResponse(ex, "批量操作继电器异常");
            }
        }
    } 
}
