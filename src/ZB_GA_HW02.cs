/*
 * Reads a single carbon monoxide concentration value from a sensor over Modbus RTU and returns it
 * as a double, reporting failures as responses rather than exceptions.
 */
using ModbusLink.Core;
using System;
using System.Threading.Tasks;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.DataCollection
{
    /// <summary>
    /// 一氧化碳传感器控制器 (ZH-CO-GA-HW0-2-F-R)
    /// </summary>
    public class ZB_GA_HW02
    {
        private readonly ISerialPortLog? _log;
        private readonly IModbusRtuMaster _modbusRtuService;

        public ZB_GA_HW02(IModbusRtuMaster modbusRtuService, ISerialPortLog? log = null)
        {
            _log = log;
            _modbusRtuService = modbusRtuService;
        }

        /// <summary>
        /// 读取一氧化碳
        /// </summary>
        /// <param name="deviceSlaveId"></param>
        /// <returns></returns>
        public async Task<BaseResponse<double>> ReadCO(byte deviceSlaveId)
        {
            try
            {
                // Reads one input register at address 4, typed as int; the value is returned as
                // read, with no scaling.
                var response = await _modbusRtuService.ReadInputRegisters<int>(ModbusRequest<int>.ReadCreate(deviceSlaveId, 4, 1));

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    // A failed read returns 0, which looks like a valid zero reading unless
                    // IsSuccess is checked.
                    return new BaseResponse<double>(0, response.Exception, response.Message);
                }

                var coValue = response.Data[0];

                return new BaseResponse<double>(coValue, "");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("读取一氧化碳浓度数据异常", ex);
                return new BaseResponse<double>(0, ex, "读取一氧化碳浓度数据异常");
            }
        }
    }
}
