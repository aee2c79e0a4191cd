/*
 * Reads weights, status bits, running totals and the unit from an HC-BSQ scale over Modbus RTU,
 * and sends its panel commands. Every public method picks a register address, issues one or two
 * requests through the injected RTU master, and turns the returned 16-bit registers into a value.
 * The byte order chosen in the constructor is fixed for the instance. It selects the register
 * block to read, and GetBigEndianBytes uses the same setting to order the two registers of each
 * 32-bit value. Failed responses and thrown exceptions are logged and returned as a failed
 * BaseResponse, so no method throws.
 */
using System;
using System.Threading.Tasks;
using ModbusLink.Core;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.DataCollection
{
    /// <summary>
    /// HC-BSQ 电子秤 Modbus 协议实现
    /// </summary>
    public class HC_BSQ_Modbus : IElectronicScale
    {
        #region 私有字段

        /// <summary>
        /// Optional logger; every call uses ?. so a null logger only turns logging off.
        /// </summary>
        private readonly ISerialPortLog _log;
        private readonly IModbusRtuMaster _modbusService;
        /// <summary>
        /// Set once in the constructor; it decides both which register block is read and how
        /// GetBigEndianBytes arranges the two registers, so those two choices always agree.
        /// </summary>
        private readonly HC_BSQ_ByteOrder _byteOrder;

        /// <summary>
        /// Each 32-bit value takes two holding registers. The ABCD block sits 512 above the CDAB
        /// block at the same offset, e.g. tare is at 2 in CDAB mode and at 514 in ABCD mode.
        /// </summary>
        private const ushort RegNetWeightCDAB = 0;
        private const ushort RegNetWeightABCD = 512;
        private const ushort RegTareWeightCDAB = 2;
        private const ushort RegTareWeightABCD = 514;
        private const ushort RegGrossWeightCDAB = 4;
        private const ushort RegGrossWeightABCD = 516;
        private const ushort RegUnitCDAB = 6;
        private const ushort RegUnitABCD = 518;
        private const ushort RegAccumulateCountCDAB = 32;
        private const ushort RegAccumulateCountABCD = 544;
        private const ushort RegAccumulateNetWeightCDAB = 34;
        private const ushort RegAccumulateNetWeightABCD = 546;
        /// <summary>
        /// Coil address, not a holding register, so it can share the value 0 with the net-weight
        /// register without conflict.
        /// </summary>
        private const ushort RegStatusBits = 0;
        /// <summary>
        /// Command registers 80 to 83 are used by WriteCommandAsync. The address 0 is kept as the
        /// "no register" sentinel there.
        /// </summary>
        private const ushort RegCommandZero = 80;
        private const ushort RegCommandTare = 81;
        private const ushort RegCommandSwitchUnit = 82;
        private const ushort RegCommandPrint = 83;

        #endregion

        #region 构造函数

        /// <summary>
        /// 初始化 HC-BSQ Modbus 连接
        /// </summary>
        /// <param name="modbusService">ModbusLink RTU 主站</param>
        /// <param name="byteOrder">字节/字顺序（默认 CDAB）</param>
        /// <param name="log">日志接口</param>
        public HC_BSQ_Modbus(IModbusRtuMaster modbusService, HC_BSQ_ByteOrder byteOrder = HC_BSQ_ByteOrder.CDAB, ISerialPortLog log = null)
        {
            _log = log;
            _modbusService = modbusService;
            _byteOrder = byteOrder;
        }

        #endregion

        #region IElectronicScale 实现

        /// <summary>
        /// 读取重量数据（支持读取净重、皮重或毛重）
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        /// <param name="weightType">重量类型</param>
        /// <returns>重量值</returns>
        public async Task<BaseResponse<double>> ReadWeightAsync(byte deviceAddress, ScaleWeightType weightType = ScaleWeightType.Net)
        {
            try
            {
                ushort startAddress;
                // Maps the weight type to the start of its two-register value. Any type not listed
                // falls back to net weight.
                switch (weightType)
                {
                    case ScaleWeightType.Net:
                        startAddress = _byteOrder == HC_BSQ_ByteOrder.CDAB ? RegNetWeightCDAB : RegNetWeightABCD;
                        break;
                    case ScaleWeightType.Tare:
                        startAddress = _byteOrder == HC_BSQ_ByteOrder.CDAB ? RegTareWeightCDAB : RegTareWeightABCD;
                        break;
                    case ScaleWeightType.Gross:
                        startAddress = _byteOrder == HC_BSQ_ByteOrder.CDAB ? RegGrossWeightCDAB : RegGrossWeightABCD;
                        break;
                    default:
                        startAddress = _byteOrder == HC_BSQ_ByteOrder.CDAB ? RegNetWeightCDAB : RegNetWeightABCD;
                        break;
                }

                // Reads the two registers that make up one 32-bit float.
                var response = await _modbusService.ReadHoldingRegisters<ushort>(
                    ModbusRequest<ushort>.ReadCreate(deviceAddress, startAddress, 2));

                // On a device or transport failure the value is 0.0, and the response carries the
                // master's exception and message.
                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    return new BaseResponse<double>(0.0, response.Exception, response.Message);
                }

                // The float is widened to double. With CDAB registers [0x4148, 0x0000] the result
                // is 12.5.
                return new BaseResponse<double>(ReadFloatFromRegisters(response.Data), "读取成功");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"读取称重数据异常: {ex.Message}", ex);
                return new BaseResponse<double>(0.0, ex, $"读取称重数据时发生异常");
            }
        }

        /// <summary>
        /// 读取状态数据（零位、稳定性、皮重、超载等）
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        /// <returns>状态信息</returns>
        public async Task<BaseResponse<ScaleStatus>> ReadStatusAsync(byte deviceAddress)
        {
            try
            {
                // Reads eight coils from address 0. Seven of them are mapped below; the eighth is
                // not used.
                var response = await _modbusService.ReadCoils(
                    ModbusRequest<bool>.ReadCreate(deviceAddress, RegStatusBits, 8));

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    return new BaseResponse<ScaleStatus>(null, response.Exception, response.Message);
                }

                // Each flag checks the array length first, so a short reply gives false for the
                // missing bits instead of an index exception.
                var bits = response.Data;
                var status = new ScaleStatus
                {
                    IsZero = bits.Length > 0 && bits[0],
                    IsStable = bits.Length > 1 && bits[1],
                    HasTare = bits.Length > 2 && bits[2],
                    IsOverload = bits.Length > 3 && bits[3],
                    IsBelowMin = bits.Length > 4 && bits[4],
                    IsQualified = bits.Length > 5 && bits[5],
                    IsAboveMax = bits.Length > 6 && bits[6]
                };

                return new BaseResponse<ScaleStatus>(status, "读取成功");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"读取状态数据异常: {ex.Message}", ex);
                return new BaseResponse<ScaleStatus>(null, ex, $"读取状态数据时发生异常");
            }
        }

        /// <summary>
        /// 读取累计数据（累计次数、累计净重）
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        /// <returns>累计信息</returns>
        public async Task<BaseResponse<ScaleAccumulate>> ReadAccumulateAsync(byte deviceAddress)
        {
            try
            {
                // Both addresses follow the same byte-order block as the weight registers.
                ushort countAddr = _byteOrder == HC_BSQ_ByteOrder.CDAB ? RegAccumulateCountCDAB : RegAccumulateCountABCD;
                ushort netWeightAddr = _byteOrder == HC_BSQ_ByteOrder.CDAB ? RegAccumulateNetWeightCDAB : RegAccumulateNetWeightABCD;

                // The count and the net total are read as two separate requests. If the first
                // fails, the second is never sent.
                var countResponse = await _modbusService.ReadHoldingRegisters<ushort>(
                    ModbusRequest<ushort>.ReadCreate(deviceAddress, countAddr, 2));

                if (!countResponse.IsSuccess)
                {
                    _log?.SerialPortError(countResponse.Message, countResponse.Exception);
                    return new BaseResponse<ScaleAccumulate>(null, countResponse.Exception, countResponse.Message);
                }

                // The count is decoded as a signed 32-bit integer and widened to long.
                long accumulateCount = ReadInt32FromRegisters(countResponse.Data);

                // This runs only after the count read succeeded. If it fails now, the count
                // already read is dropped and the result is null.
                var netWeightResponse = await _modbusService.ReadHoldingRegisters<ushort>(
                    ModbusRequest<ushort>.ReadCreate(deviceAddress, netWeightAddr, 2));

                if (!netWeightResponse.IsSuccess)
                {
                    _log?.SerialPortError(netWeightResponse.Message, netWeightResponse.Exception);
                    return new BaseResponse<ScaleAccumulate>(null, netWeightResponse.Exception, netWeightResponse.Message);
                }

                // The accumulated net weight uses the same float decoding as ReadWeightAsync.
                double accumulateNetWeight = ReadFloatFromRegisters(netWeightResponse.Data);

                var accumulate = new ScaleAccumulate
                {
                    AccumulateCount = accumulateCount,
                    AccumulateNetWeight = accumulateNetWeight
                };

                return new BaseResponse<ScaleAccumulate>(accumulate, "读取成功");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"读取累计数据异常: {ex.Message}", ex);
                return new BaseResponse<ScaleAccumulate>(null, ex, $"读取累计数据时发生异常");
            }
        }

        /// <summary>
        /// 读取计量单位
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        /// <returns>计量单位</returns>
        public async Task<BaseResponse<ScaleUnit>> ReadUnitAsync(byte deviceAddress)
        {
            try
            {
                // The unit is stored as four ASCII bytes over two registers, not as a number.
                ushort unitAddr = _byteOrder == HC_BSQ_ByteOrder.CDAB ? RegUnitCDAB : RegUnitABCD;

                var response = await _modbusService.ReadHoldingRegisters<ushort>(
                    ModbusRequest<ushort>.ReadCreate(deviceAddress, unitAddr, 2));

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    return new BaseResponse<ScaleUnit>(ScaleUnit.Unknown, response.Exception, response.Message);
                }

                // Unrecognised text maps to ScaleUnit.Unknown, and the call still reports success.
                string unitStr = ReadUnitStringFromRegisters(response.Data);
                var unit = ParseUnitString(unitStr);
                return new BaseResponse<ScaleUnit>(unit, "读取成功");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"读取单位异常: {ex.Message}", ex);
                return new BaseResponse<ScaleUnit>(ScaleUnit.Unknown, ex, $"读取单位时发生异常");
            }
        }

        /// <summary>
        /// 写入命令
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        /// <param name="command">命令类型</param>
        /// <returns>操作结果</returns>
        public async Task<BaseResponse> WriteCommandAsync(byte deviceAddress, ScaleCommand command)
        {
            try
            {
                ushort regAddress;
                // Each supported command has its own register, and writing 1 to it triggers the
                // action.
                switch (command)
                {
                    case ScaleCommand.Zero:
                        regAddress = RegCommandZero;
                        break;
                    case ScaleCommand.Tare:
                        regAddress = RegCommandTare;
                        break;
                    case ScaleCommand.SwitchUnit:
                        regAddress = RegCommandSwitchUnit;
                        break;
                    case ScaleCommand.Print:
                        regAddress = RegCommandPrint;
                        break;
                    // ClearAccumulate has no command register here, so it takes the sentinel 0 and
                    // is rejected below along with unknown commands.
                    case ScaleCommand.ClearAccumulate:
                        regAddress = 0;
                        break;
                    default:
                        regAddress = 0;
                        break;
                }

                // The sentinel means no request is sent at all. The caller gets a
                // NotSupportedException inside the response.
                if (regAddress == 0)
                {
                    _log?.SerialPortWarn($"HC-BSQ Modbus 不支持命令: {command}");
                    return new BaseResponse(new NotSupportedException($"HC-BSQ Modbus 不支持命令: {command}"), "");
                }

                // Writes a single register holding the value 1.
                var response = await _modbusService.WriteHoldingRegisters(
                    new ModbusRequest<ushort>(deviceAddress, regAddress, new ushort[] { 1 }));

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    return new BaseResponse(response.Exception, response.Message);
                }

                return new BaseResponse("命令执行成功");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"写入命令异常: {ex.Message}", ex);
                return new BaseResponse(ex, $"写入命令时发生异常");
            }
        }

        #endregion

        #region 私有方法 - 数据解析

        /// <summary>
        /// 从两个寄存器读取 Float 值
        /// </summary>
        private float ReadFloatFromRegisters(ushort[] registers)
        {
            // The bytes come back most significant first. BitConverter reads in host order, so on
            // a little-endian host they are reversed first. For example, 41 48 00 00 becomes 00 48
            // 41 before the read… rather, 00 00 48 41, which reads as 12.5f.
            byte[] bytes = GetBigEndianBytes(registers);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>
        /// 从两个寄存器读取 Int32 值
        /// </summary>
        private int ReadInt32FromRegisters(ushort[] registers)
        {
            // Same decoding as ReadFloatFromRegisters, read as Int32. Big-endian bytes 00 00 01 2C
            // give 300.
            byte[] bytes = GetBigEndianBytes(registers);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// 按字节顺序（CDAB/ABCD）获取大端字节数组
        /// </summary>
        private byte[] GetBigEndianBytes(ushort[] registers)
        {
            // Needs at least two registers in the input; each register adds a high byte and then a
            // low byte.
            byte[] bytes = new byte[4];

            // In CDAB mode, register 0 supplies the high word.
            if (_byteOrder == HC_BSQ_ByteOrder.CDAB)
            {
                // 原始顺序：C1C2 D1D2 -> C1 C2 D1 D2
                bytes[0] = (byte)(registers[0] >> 8);
                bytes[1] = (byte)(registers[0] & 0xFF);
                bytes[2] = (byte)(registers[1] >> 8);
                bytes[3] = (byte)(registers[1] & 0xFF);
            }
            else
            {
                // ABCD顺序：D1D2 C1C2 -> C1 C2 D1 D2
                bytes[0] = (byte)(registers[1] >> 8);
                // In ABCD mode the words are swapped, so register 1 supplies the high word.
                // [0x0000, 0x4148] therefore gives the same bytes, 41 48 00 00, as CDAB [0x4148,
                // 0x0000].
                bytes[1] = (byte)(registers[1] & 0xFF);
                bytes[2] = (byte)(registers[0] >> 8);
                bytes[3] = (byte)(registers[0] & 0xFF);
            }

            return bytes;
        }

        /// <summary>
        /// 从寄存器读取单位字符串
        /// </summary>
        private string ReadUnitStringFromRegisters(ushort[] registers)
        {
            // Reuses the word ordering for the text. In CDAB mode, registers [0x6B67, 0x0000] give
            // bytes 6B 67 00 00.
            byte[] bytes = GetBigEndianBytes(registers);
            // Removes padding NULs and spaces from both ends, so the bytes above become "kg".
            return System.Text.Encoding.ASCII.GetString(bytes).Trim('\0', ' ');
        }

        /// <summary>
        /// 解析单位字符串
        /// </summary>
        private ScaleUnit ParseUnitString(string unitStr)
        {
            // Comparison ignores case; "KG" and "kg" both map to Kg, and an empty string maps to
            // Unknown.
            switch (unitStr.ToLowerInvariant())
            {
                case "kg":
                    return ScaleUnit.Kg;
                case "g":
                    return ScaleUnit.G;
                case "lb":
                    return ScaleUnit.Lb;
                case "oz":
                    return ScaleUnit.Oz;
                default:
                    return ScaleUnit.Unknown;
            }
        }

        #endregion
    }
}
