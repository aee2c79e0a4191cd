/*
 * Reads the resistance values from a HY-R08-88N1 resistance box over Modbus RTU. One
 * input-register read fetches eight 32-bit values. Which block is read depends on the requested
 * resolution, and that block determines the scale factor used to turn raw counts into ohms. The
 * class also lists the baud rates and parity settings it has device codes for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModbusLink.Core;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;


namespace SyneZo.DataCollection
{
    /// <summary>
    /// 电阻箱控制器类
    /// </summary>
    public class HY_R08_88N1
    {
        #region 私有字段

        private readonly ISerialPortLog _log;
        /// <summary>
        /// Not null-checked; the first read would fail inside the try and come back as a failed
        /// response.
        /// </summary>
        private readonly IModbusRtuMaster _modbusRtuService;

        /// <summary>
        /// Start address of the block for each resolution. ReadResistanceOhm must read and scale
        /// with the same resolution.
        /// </summary>
        private const ushort Register_Integer_Bit = 4800;
        private const ushort Register_Decimal_Bit = 4736;
        private const ushort Register_2Decimal_Bit = 4672;
        private const ushort Register_3Decimal_Bit = 4608;

        /// <summary>
        /// 波特率对应值
        /// </summary>
        private readonly Dictionary<BaudRates, byte> _baudRateValue = new Dictionary<BaudRates, byte>
        {
            { BaudRates.BR2400, 0x04 }, { BaudRates.BR4800, 0x05 }, { BaudRates.BR9600, 0x06 }, 
            { BaudRates.BR19200, 0x07 }, { BaudRates.BR38400, 0x08 }, { BaudRates.BR57600, 0x09 }, 
            { BaudRates.BR115200, 0x0A }
        };

        /// <summary>
        /// 校验对应值
        /// </summary>
        private readonly Dictionary<Paritys, byte> _parityValue = new Dictionary<Paritys, byte>
        {
            { Paritys.None, 0 }, { Paritys.Even, 1 }, { Paritys.Odd, 2 }
        };
        /// <summary>
        /// 获取波特率列表
        /// </summary>
        public List<BaudRates> GetBaudRateList()
        {
            return _baudRateValue.Keys.ToList();
        }
        /// <summary>
        /// 获取校验列表
        /// </summary>
        /// <returns></returns>
        public List<Paritys> GetParityList()
        {
            return _parityValue.Keys.ToList();
        }

        #endregion

        #region 构造函数


        /// <summary>
        /// 初始化电阻箱控制器连接
        /// </summary>
        /// <param name="modbusRtuService">ModbusRTU服务实例</param>
        /// <param name="log">日志记录器</param>
        public HY_R08_88N1(IModbusRtuMaster modbusRtuService, ISerialPortLog log = null)
        {
            _log = log;
            _modbusRtuService = modbusRtuService;
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 实时采集数据
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        /// <param name="resolution">数据精度</param>
        /// <returns>阻值数组（单位：欧姆）</returns>
        public async Task<BaseResponse<double[]>> ReadResistanceOhm(byte deviceAddress,
            Resolution resolution = Resolution.DecimalTwoBit)
        {
            try
            {
                // 根据精度选择寄存器地址
                ushort registerAddress;
                // Any resolution not listed reads the integer block, and it is scaled as integers
                // below.
                switch (resolution)
                {
                    case Resolution.IntegerBit:
                        registerAddress = Register_Integer_Bit;
                        break;
                    case Resolution.DecimalBit:
                        registerAddress = Register_Decimal_Bit;
                        break;
                    case Resolution.DecimalTwoBit:
                        registerAddress = Register_2Decimal_Bit;
                        break;
                    case Resolution.DecimalThreeBit:
                        registerAddress = Register_3Decimal_Bit;
                        break;
                    default:
                        registerAddress = Register_Integer_Bit;
                        break;
                }

                // 读取输入寄存器
                var response = await _modbusRtuService.ReadInputRegisters<uint>(
                    ModbusRequest<uint>.ReadCreate(deviceAddress, registerAddress, 8));
                var value = response.Data;
                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    return new BaseResponse<double[]>(null, response.Exception, response.Message);
                }

                // 转换数据
                double[] resistances = new double[8];
                for (int i = 0; i < 8; i++)
                {
                    // This all-ones raw value is an open channel. It is checked before scaling, so
                    // it keeps the same ohm value at every resolution.
                    if (value[i] == 0xFFFFFFFF)
                    {
                        resistances[i] = 40000000.0; // 开路状态
                    }
                    else
                    {
                        // 根据精度转换数据
                        switch (resolution)
                        {
                            case Resolution.IntegerBit:
                                resistances[i] = value[i]; // 整数比特，如1000欧姆即为1000
                                break;
                            case Resolution.DecimalBit:
                                resistances[i] = value[i] / 10.0; //一位小数 如1000即100欧姆
                                break;
                            case Resolution.DecimalTwoBit:
                                resistances[i] = value[i] / 100.0; // 如1000即10欧姆
                                break;
                            case Resolution.DecimalThreeBit:
                                resistances[i] = value[i] / 1000.0; // 如1000即1欧姆
                                break;
                            default:
                                resistances[i] = value[i];
                                break;
                        }
                    }
                }

                // The message is empty on success, unlike the other classes, which use a text
                // message.
                return new BaseResponse<double[]>(resistances, "");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("读取实时采集数据异常", ex);
                return new BaseResponse<double[]>(null, ex, $"读取实时采集数据异常");
            }
        }

        #endregion
    }
}
