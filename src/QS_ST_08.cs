/*
 * Talks to a weighing controller acting as a Modbus RTU slave, through the injected master. It
 * implements IElectronicScale by mapping each call to one holding-register read or write. Every
 * public method follows the same path: it sends a single request, and on an unsuccessful response
 * it logs through the optional logger and returns a failed BaseResponse carrying the master's
 * exception and message; otherwise it decodes the registers. Thrown exceptions are also caught and
 * turned into failed responses, so callers check IsSuccess rather than catching. Weight values
 * come from pairs of 16-bit words joined by CombineTo32Bit, and status bits are unpacked by
 * ParseStatusData.
 */
using ModbusLink.Core;
using System;
using System.Threading.Tasks;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.DataCollection
{
    /// <summary>
    ///  SJE-A750数字电子秤控制器 (QS-ST-08)
    /// </summary>
    public class QS_ST_08 : IElectronicScale
    {
        /// <summary>
        /// Optional; every log call uses ?. so a null logger simply skips logging.
        /// </summary>
        private readonly ISerialPortLog? _log;
        /// <summary>
        /// The shared transport for all requests; the class holds no other state, so calls differ
        /// only in the device address they pass.
        /// </summary>
        private readonly IModbusRtuMaster _modbusRtuService;

        public QS_ST_08(IModbusRtuMaster modbusRtuService, ISerialPortLog? log = null)
        {
            _log = log;
            _modbusRtuService = modbusRtuService;
        }

        #region IElectronicScale 接口实现

        /// <summary>
        /// 读取重量数值
        /// </summary>
        public async Task<BaseResponse<double>> ReadWeightAsync(byte deviceAddress, ScaleWeightType weightType = ScaleWeightType.Net)
        {
            // The five registers are fetched in one request so that both weight pairs and the
            // decimal-point register come from the same reading.
            try
            {
                // 读取寄存器1-5 (5个寄存器)
                var response = await _modbusRtuService.ReadHoldingRegisters<ushort>(ModbusRequest<ushort>.ReadCreate(deviceAddress, 0, 5));

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    // A failed read returns 0 as the weight, so callers must check IsSuccess
                    // rather than trust the value.
                    return new BaseResponse<double>(0, response.Exception, response.Message);
                }

                var registers = response.Data;
                double weight;

                // Only Gross selects the second pair; Net and Tare both read the net pair at
                // indexes 0 and 1.
                if (weightType == ScaleWeightType.Gross)
                {
                    // 毛重：寄存器2(高16位)、3(低16位)
                    var grossHigh = registers[2];
                    var grossLow = registers[3];
                    weight = CombineTo32Bit(grossHigh, grossLow);
                }
                else
                {
                    // 净重：寄存器0(高16位)、1(低16位)
                    var netHigh = registers[0];
                    var netLow = registers[1];
                    weight = CombineTo32Bit(netHigh, netLow);
                }

                // The low two bits give 0 to 3 decimal places; for example, register 4 = 0x0006
                // gives 2, so a combined count of 100000 becomes 1000.00.
                var decimalPlaces = registers[4] & 0x03; // 取低2位表示小数点位置
                weight = weight / Math.Pow(10, decimalPlaces);

                return new BaseResponse<double>(weight, "读取成功");
            }
            catch (Exception ex)
            {
                // Any exception thrown while reading or decoding ends here as a failed response
                // with weight 0 instead of propagating.
                _log?.SerialPortError("读取称重数据异常: " + ex.Message, ex);
                return new BaseResponse<double>(0, ex, "读取称重数据时发生异常");
            }
        }

        /// <summary>
        /// 读取状态数值
        /// </summary>
        public async Task<BaseResponse<ScaleStatus>> ReadStatusAsync(byte deviceAddress)
        {
            // Reads the single register at address 5 and unpacks it bit by bit through
            // ParseStatusData.
            try
            {
                // 读取寄存器6 (状态字)
                var response = await _modbusRtuService.ReadHoldingRegisters<ushort>(ModbusRequest<ushort>.ReadCreate(deviceAddress, 5, 1));

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    // The status is null on failure, so callers must check IsSuccess before using
                    // it.
                    return new BaseResponse<ScaleStatus>(null, response.Exception, response.Message);
                }

                var statusReg = response.Data[0];
                var status = ParseStatusData(statusReg);

                return new BaseResponse<ScaleStatus>(status, "读取成功");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("读取状态数据异常: " + ex.Message, ex);
                return new BaseResponse<ScaleStatus>(null, ex, "读取状态数据时发生异常");
            }
        }

        /// <summary>
        /// 读取累计数值
        /// </summary>
        public async Task<BaseResponse<ScaleAccumulate>> ReadAccumulateAsync(byte deviceAddress)
        {
            // The accumulated weight is the raw combined value; unlike ReadWeightAsync, it is not
            // divided by the decimal-place register.
            try
            {
                // 读取寄存器14-16 (累计重量高、低16位 + 计数器)
                var response = await _modbusRtuService.ReadHoldingRegisters<ushort>(ModbusRequest<ushort>.ReadCreate(deviceAddress, 13, 3));

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    return new BaseResponse<ScaleAccumulate>(null, response.Exception, response.Message);
                }

                var registers = response.Data;

                // 组合32位累计重量值
                var accumulateWeight = CombineTo32Bit(registers[0], registers[1]);
                // 获取累计计数器
                var accumulateCount = registers[2];

                // AccumulateTareWeight stays at its default 0 because no register read here
                // supplies it.
                var accumulate = new ScaleAccumulate
                {
                    AccumulateCount = accumulateCount,
                    AccumulateNetWeight = accumulateWeight,
                };

                return new BaseResponse<ScaleAccumulate>(accumulate, "读取成功");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("读取累计数据异常: " + ex.Message, ex);
                return new BaseResponse<ScaleAccumulate>(null, ex, "读取累计数据时发生异常");
            }
        }

        /// <summary>
        /// 读取秤单位
        /// </summary>
        public async Task<BaseResponse<ScaleUnit>> ReadUnitAsync(byte deviceAddress)
        {
            try
            {
                // 读取寄存器8 (单位代码)
                var response = await _modbusRtuService.ReadHoldingRegisters<ushort>(ModbusRequest<ushort>.ReadCreate(deviceAddress, 7, 1));

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    // Failure reports ScaleUnit.Unknown, the same value as an unrecognised code,
                    // so only IsSuccess tells the two apart.
                    return new BaseResponse<ScaleUnit>(ScaleUnit.Unknown, response.Exception, response.Message);
                }

                var unitCode = response.Data[0];
                // The device codes differ from the enum's own values: code 1 is pounds and 2 is
                // grams, and no code maps to Oz.
                var unit = unitCode switch
                {
                    0 => ScaleUnit.Kg,
                    1 => ScaleUnit.Lb,
                    2 => ScaleUnit.G,
                    3 => ScaleUnit.Pcs,
                    _ => ScaleUnit.Unknown
                };

                return new BaseResponse<ScaleUnit>(unit, "读取成功");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("读取单位异常: " + ex.Message, ex);
                return new BaseResponse<ScaleUnit>(ScaleUnit.Unknown, ex, "读取单位时发生异常");
            }
        }

        /// <summary>
        /// 发送操作称重指示器
        /// </summary>
        public async Task<BaseResponse> WriteCommandAsync(byte deviceAddress, ScaleCommand command)
        {
            try
            {
                // Each case only picks a register and value; the single write happens after the
                // switch, so cases that return early send nothing to the device.
                ModbusResponse<ushort> response;
                ushort registerAddress;
                ushort value;

                switch (command)
                {
                    case ScaleCommand.Zero:
                        // 执行置零命令: 寄存器7写1
                        registerAddress = 6;
                        value = 1;
                        break;

                    case ScaleCommand.Tare:
                        // 执行去皮命令: 寄存器7写2
                        registerAddress = 6;
                        value = 2;
                        break;

                    case ScaleCommand.SwitchUnit:
                        // SwitchUnit yields a NotSupportedException failure without touching the
                        // bus.
                        _log?.SerialPortWarn("ST-08 不支持切换单位命令");
                        return new BaseResponse(new NotSupportedException("ST-08 不支持切换单位命令"), "");

                    case ScaleCommand.Print:
                        // 打印命令: 寄存器7写4
                        registerAddress = 6;
                        value = 4;
                        break;

                    case ScaleCommand.ClearAccumulate:
                        // 清除累计命令: 寄存器17写应答码1
                        registerAddress = 16;
                        value = 1;
                        break;

                    default:
                        // Reached only by values outside the defined commands, such as an integer
                        // cast to ScaleCommand.
                        return new BaseResponse(new ArgumentException($"不支持的命令: {command}"), "");
                }

                // Writes one register holding the chosen value; for example, Tare writes 2 to
                // address 6 on the given slave.
                response = await _modbusRtuService.WriteHoldingRegisters(new ModbusRequest<ushort>(deviceAddress, registerAddress, new ushort[] { value }));

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    return new BaseResponse(response.Exception, response.Message);
                }

                return new BaseResponse("命令执行成功");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("写入命令异常: " + ex.Message, ex);
                return new BaseResponse(ex, "写入命令时发生异常");
            }
        }
        #endregion

        #region 私有方法

        /// <summary>
        /// 将两个16位寄存器合并为32位值
        /// </summary>
        private long CombineTo32Bit(ushort highWord, ushort lowWord)
        {
            // The ushort operands are promoted to int, so the shift yields a signed 32-bit value
            // widened to long: high 0x0001 with low 0x86A0 gives 100000, while high 0xFFFF with
            // low 0xFFFE gives -2.
            return (highWord << 16) | lowWord;
        }

        /// <summary>
        /// 解析状态数据
        /// </summary>
        private ScaleStatus ParseStatusData(ushort statusReg)
        {
            // Each flag is one bit of the status register counting up from bit 0; for example,
            // 0x0005 sets IsZero and IsStable, and the raw value is kept for bits not mapped here.
            return new ScaleStatus
            {
                IsZero = (statusReg & 0x0001) != 0,
                HasTare = (statusReg & 0x0002) != 0,
                IsStable = (statusReg & 0x0004) != 0,
                IsOverload = (statusReg & 0x0008) != 0,
                IsBelowMin = (statusReg & 0x0010) != 0,
                IsQualified = (statusReg & 0x0020) != 0,
                IsAboveMax = (statusReg & 0x0040) != 0,
                RawStatus = statusReg
            };
        }
        #endregion
    }
}
