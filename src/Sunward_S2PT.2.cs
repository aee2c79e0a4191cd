using System.Linq;
using System.Threading.Tasks;
using ModbusLink.Core;
using ModbusLink.SerialPort;
using SyneZo.Core;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.DataCollection
{
    /// <summary>
    /// 申光温度设备
    /// </summary>
    public class Sunward_S2PT
    {
        private readonly ISerialPortLog _log;
        private readonly IModbusRtuMaster _modbusRtuService;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="modbusRtuService">Modbus RTU主站服务实例</param>
        /// <param name="log">串口日志服务</param>
        public Sunward_S2PT(IModbusRtuMaster modbusRtuService, ISerialPortLog log = null)
        {
            _log = log;
            _modbusRtuService = modbusRtuService;
        }

        #region 【方法】

        /// <summary>
        /// 读取温度数据
        /// </summary>
        /// <param name="deviceSlaveId">设备站号</param>
        /// <returns>包含温度数据[环境温度, 探头温度]的浮点数数组</returns>
        public async Task<BaseResponse<double[]>> ReadTemperature(byte deviceSlaveId)
        {
            try
            {
                // Registers 0 and 1 return ambient and then probe temperature, per the summary
                // order.
                var result = await _modbusRtuService.ReadInputRegisters<ushort>(new ModbusRequest<ushort>
                (
                    DeviceAddress: deviceSlaveId,
                    RegisterAddress: 0,
                    RegistersLength: 2
                ));
                if (!result.IsSuccess)
                {
                    _log?.SerialPortError(result.ResponseErrorInfo, result.ResponseErrorDetail);
                    return new BaseResponse<double[]>(null, result.ResponseErrorDetail, result.ResponseErrorInfo);
                }
                // Each register holds hundredths of a degree. For example, raw 2534 gives 25.34.
                // The registers are signed 16-bit, so values below zero come out negative.
                return new BaseResponse<double[]>(result.RegistersData.Select(x => (short)x * 0.01).ToArray(), "");
            }
            catch (System.Exception ex)
            {
                _log?.SerialPortError("读取温度数据异常", ex);
                return new BaseResponse<double[]>(null, ex, "读取温度数据异常");
            }
        }

        #endregion 【方法】
    }
}
