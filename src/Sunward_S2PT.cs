/*
 * Reads both channel temperatures from a two-channel PT100 display in one Modbus RTU
 * input-register request and returns them as degrees in register order. Failures reported by the
 * master, and thrown exceptions, become failed responses with a null array, logged through the
 * optional logger.
 */
using ModbusLink.Core;
using System;
using System.Linq;
using System.Threading.Tasks;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.DataCollection
{
    /// <summary>
    ///  江陵智能2通道PT100温度显示仪表 (S²PT)
    /// </summary>
    public class Sunward_S2PT
    {
        private readonly ISerialPortLog? _log;
        private readonly IModbusRtuMaster _modbusRtuService;

        public Sunward_S2PT(IModbusRtuMaster modbusRtuService, ISerialPortLog? log = null)
        {
            _log = log;
            _modbusRtuService = modbusRtuService;
        }

        /// <summary>
        /// 读取温度
        /// </summary>
        /// <param name="deviceSlaveId"></param>
        /// <returns></returns>
        public async Task<BaseResponse<double[]>> ReadTemperature(byte deviceSlaveId)
        {
            try
            {
                // The two registers at addresses 0 and 1 map in order to result indexes 0 and 1.
                var response = await _modbusRtuService.ReadInputRegisters<ushort>(ModbusRequest<ushort>.ReadCreate(deviceSlaveId, 0, 2));

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    // The array is null on failure, so callers check IsSuccess before indexing it.
                    return new BaseResponse<double[]>(null, response.Exception, response.Message);
                }

                // Each raw count is a signed 16-bit value in hundredths of a degree, so 2534
                // becomes 25.34 and 0xF830 (-2000) becomes -20.
                var result = response.Data.Select(x => (short)x * 0.01).ToArray();
                return new BaseResponse<double[]>(result, "");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("读取温度数据异常", ex);
                return new BaseResponse<double[]>(null, ex, "读取温度数据异常");
            }
        }
    }
}
