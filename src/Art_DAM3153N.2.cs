/*
 * Reads eight temperature channels from a Modbus RTU device and writes its serial settings,
 * turning each raw 16-bit register into degrees with a linear scale fixed once in the constructor.
 * The current, history-minimum and history-maximum readings each use an eight-register input read
 * at their own start address, and all pass through the same conversion. Baud rate and parity are
 * written to holding registers as small device codes looked up in two dictionaries, which also
 * supply the lists of supported choices. Clearing a history writes eight true coils. Each
 * operation catches its own errors, logs them through the optional log and returns a BaseResponse
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModbusLink.Core;
using ModbusLink.SerialPort;
using SyneZo.Core;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;
using SyneZo.DataCollection.Enum;

namespace SyneZo.DataCollection
{
    /// <summary>
    /// 艾锐达 DAM-3153 八路高精度温度采集模块
    /// </summary>
    public class Art_DAM3153N
    {
        /// <summary>
        /// Optional; every log call uses ?. so a null log just skips logging.
        /// </summary>
        private readonly ISerialPortLog _log;
        private readonly IModbusRtuMaster _modbusRtuService;
        /// <summary>
        /// Full-scale range in degrees; it is only used to derive _multiplier and _offset in the
        /// constructor.
        /// </summary>
        private readonly int _readRange;
        private readonly bool _isNegative;
        /// <summary>
        /// Degrees per raw count, fixed at construction.
        /// </summary>
        private readonly double _multiplier;
        /// <summary>
        /// Subtracted after scaling so that raw 0 maps to minus the range when negative readings
        /// are enabled, and to 0 otherwise.
        /// </summary>
        private readonly double _offset;

        /// <summary>
        /// 获取波特率列表
        /// </summary>
        /// <returns>支持的波特率列表</returns>
        public List<DeviceBaudRates> GetBaudRateList() => _baudRateValue.Keys.ToList();

        /// <summary>
        /// 获取校验位列表
        /// </summary>
        /// <returns>支持的校验位列表</returns>
        public List<DeviceParitys> GetParityList() => _parityValue.Keys.ToList();

        /// <summary>
        /// 波特率映射表
        /// </summary>
        private readonly Dictionary<DeviceBaudRates, byte> _baudRateValue = new()
        {
            { DeviceBaudRates.BR1200,0 },
            { DeviceBaudRates.BR2400,1 },
            { DeviceBaudRates.BR4800,2 },
            { DeviceBaudRates.BR9600,3 },
            { DeviceBaudRates.BR19200,4 },
            { DeviceBaudRates.BR38400,5 },
            { DeviceBaudRates.BR57600,6 },
            { DeviceBaudRates.BR115200,7 }
        };

        /// <summary>
        /// 校验位映射表
        /// </summary>
        private readonly Dictionary<DeviceParitys, byte> _parityValue = new()
        {
            { DeviceParitys.None,0 },
            { DeviceParitys.Even,1 },   // 偶校验
            { DeviceParitys.Odd,2 }     // 奇校验
        };

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="modbusRtuService">Modbus RTU服务实例</param>
        /// <param name="readRange">量程范围，单位：摄氏度</param>
        /// <param name="isNegative">是否支持负值读取,默认为false</param>
        /// <param name="log">串口日志</param>
        public Art_DAM3153N(IModbusRtuMaster modbusRtuService, int readRange, bool isNegative = false, ISerialPortLog log = null)
        {
            _log = log;
            _modbusRtuService = modbusRtuService;
            _isNegative = isNegative;
            _readRange = readRange;

            // With readRange 200 and no negatives, the multiplier is 200/65535, so raw 65535 gives
            // 200.00. With negatives, the span doubles to 400/65535 and the offset is 200: raw 0
            // gives -200, raw 65535 gives 200, and raw 32768 gives about 0.003, which shows as
            // 0.00.
            _multiplier = _isNegative ? _readRange * 2 / 65535.0 : _readRange / 65535.0;
            _offset = _isNegative ? _readRange : 0;
        }

        /// <summary>
        /// 寄存器数据转换为温度值
        /// </summary>
        /// <param name="regData">寄存器原始数据值(0-65535)</param>
        /// <returns>转换计算后的温度值(摄氏度,保留两位小数)</returns>
        private double RegDataConvert(ushort regData)
        {
            // Math.Truncate cuts toward zero instead of rounding, so 12.349 becomes 12.34 and
            // -12.349 becomes -12.34.
            return Math.Truncate((regData * _multiplier - _offset) * 100.0) / 100.0;
        }

        #region 【读取数据】

        /// <summary>
        /// 读取实时值
        /// </summary>
        /// <param name="deviceAddress">设备Modbus站号</param>
        /// <returns>包含8通道温度数据的实时采集值</returns>
        public async Task<BaseResponse<double[]>> ReadRealTimeValueAsync(byte deviceAddress)
        {
            try
            {
                // Input registers 0 to 7 give one value per channel, and the array keeps register
                // order.
                var result = await _modbusRtuService.ReadInputRegisters<ushort>(new ModbusRequest<ushort>
                (
                    DeviceAddress: deviceAddress,
                    RegisterAddress: 0,
                    RegistersLength: 8
                ));
                // RegistersData is only converted after the IsSuccess check passes, so a failed
                // read never reaches RegDataConvert.
                if (!result.IsSuccess)
                {
                    // On a failed read, the device's error info and detail are logged and returned
                    // unchanged, with null data.
                    _log?.SerialPortError(result.ResponseErrorInfo, result.ResponseErrorDetail);
                    return new BaseResponse<double[]>(null, result.ResponseErrorDetail, result.ResponseErrorInfo);
                }
                // Each ushort goes through RegDataConvert, so the returned array has one
                // temperature per register that was read.
                return new BaseResponse<double[]>(result.RegistersData.Select(RegDataConvert).ToArray(), "");
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown by the transport, such as port or timeout errors, so
                // callers only see a failed response.
                _log?.SerialPortError("读取实时采集数据异常", ex);
                return new BaseResponse<double[]>(null, ex, "读取实时采集数据异常");
            }
        }

        #endregion 【读取数据】

        #region 【写入数据】

        /// <summary>
        /// 写入波特率
        /// </summary>
        /// <param name="deviceAddress">设备Modbus站号</param>
        /// <param name="baudRate">波特率</param>
        /// <returns></returns>
        public async Task<BaseResponse> WriteBaudRateAsync(byte deviceAddress, DeviceBaudRates baudRate)
        {
            try
            {
                // An enum value outside the map, such as an undefined cast integer, fails here
                // before anything is sent on the bus.
                if (!_baudRateValue.ContainsKey(baudRate))
                {
                    return new BaseResponse(new Exception($"不支持的波特率：{baudRate}"), "");
                }
                // Holding register 0x85 takes the device code, not the baud value itself. For
                // example, BR9600 is written as 3.
                var result = await _modbusRtuService.WriteHoldingRegisters<ushort>(new ModbusRequest<ushort>
                (
                    DeviceAddress: deviceAddress,
                    RegisterAddress: 0x85,
                    Data: (int)_baudRateValue[baudRate]
                ));
                if (!result.IsSuccess)
                {
                    _log?.SerialPortError(result.ResponseErrorInfo, result.ResponseErrorDetail);
                    return new BaseResponse(result.ResponseErrorDetail, result.ResponseErrorInfo);
                }
                // A BaseResponse built with no arguments marks success.
                return new BaseResponse();
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("写入波特率异常", ex);
                return new BaseResponse(ex, "写入波特率异常");
            }
        }

        /// <summary>
        /// 写入校验位
        /// </summary>
        /// <param name="deviceAddress">设备Modbus站号</param>
        /// <param name="parity">校验位配置</param>
        /// <returns></returns>
        public async Task<BaseResponse> WriteParityAsync(byte deviceAddress, DeviceParitys parity)
        {
            try
            {
                // Same guard as for baud rate: an unmapped parity value fails without any bus
                // traffic.
                if (!_parityValue.ContainsKey(parity))
                {
                    return new BaseResponse(new Exception($"不支持的校验位：{parity}"), "");
                }
                // Holding register 0x86 takes the parity code: None is 0, Even is 1 and Odd is 2.
                var result = await _modbusRtuService.WriteHoldingRegisters<ushort>(new ModbusRequest<ushort>
                (
                    DeviceAddress: deviceAddress,
                    RegisterAddress: 0x86,
                    Data: (int)_parityValue[parity]
                ));
                if (!result.IsSuccess)
                {
                    _log?.SerialPortError(result.ResponseErrorInfo, result.ResponseErrorDetail);
                    return new BaseResponse(result.ResponseErrorDetail, result.ResponseErrorInfo);
                }
                return new BaseResponse();
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("写入校验位异常", ex);
                return new BaseResponse(ex, "写入校验位异常");
            }
        }

        #endregion 【写入数据】

        #region 【读取历史最小值记录】

        /// <summary>
        /// 读取通道最小值
        /// </summary>
        /// <param name="deviceAddress">设备Modbus站号</param>
        /// <returns>包含8通道温度数据的历史最小值</returns>
        public async Task<BaseResponse<double[]>> ReadHistoryMinValueAsync(byte deviceAddress)
        {
            try
            {
                // The eight minimum values start at input register 0x124 and use the same scale as
                // live readings, so they depend on the same range and sign settings.
                var result = await _modbusRtuService.ReadInputRegisters<ushort>(new ModbusRequest<ushort>
                (
                    DeviceAddress: deviceAddress,
                    RegisterAddress: 0x124,
                    RegistersLength: 8
                ));
                if (!result.IsSuccess)
                {
                    _log?.SerialPortError(result.ResponseErrorInfo, result.ResponseErrorDetail);
                    return new BaseResponse<double[]>(null, result.ResponseErrorDetail, result.ResponseErrorInfo);
                }
                // Same conversion as the real-time read, one value per channel.
                return new BaseResponse<double[]>(result.RegistersData.Select(RegDataConvert).ToArray(), "");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("读取历史最小数据异常", ex);
                return new BaseResponse<double[]>(null, ex, "读取历史最小数据异常");
            }
        }

        #endregion 【读取历史最小值记录】

        #region 【读取历史最大值记录】

        /// <summary>
        /// 读取通道最大值
        /// </summary>
        /// <param name="deviceAddress">设备Modbus站号</param>
        /// <returns>包含8通道温度数据的历史最大值</returns>
        public async Task<BaseResponse<double[]>> ReadHistoryMaxValueAsync(byte deviceAddress)
        {
            try
            {
                // The eight maximum values start at input register 0xE1.
                var result = await _modbusRtuService.ReadInputRegisters<ushort>(new ModbusRequest<ushort>
                (
                    DeviceAddress: deviceAddress,
                    RegisterAddress: 0xE1,
                    RegistersLength: 8
                ));
                if (!result.IsSuccess)
                {
                    _log?.SerialPortError(result.ResponseErrorInfo, result.ResponseErrorDetail);
                    return new BaseResponse<double[]>(null, result.ResponseErrorDetail, result.ResponseErrorInfo);
                }
                // Same conversion as the real-time read, one value per channel.
                return new BaseResponse<double[]>(result.RegistersData.Select(RegDataConvert).ToArray(), "");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("读取历史最大数据异常", ex);
                return new BaseResponse<double[]>(null, ex, "读取历史最大数据异常");
            }
        }

        #endregion 【读取历史最大值记录】

        #region 【清除历史最小值记录】

        /// <summary>
        /// 清除历史最小记录(所有通道)
        /// </summary>
        /// <param name="deviceAddress">设备Modbus站号</param>
        /// <returns>清除操作是否成功</returns>
        public async Task<BaseResponse> ClearHistoryMinValueAsync(byte deviceAddress)
        {
            try
            {
                // One true per channel, so all eight channels are cleared in a single write.
                var coils = new bool[] { true, true, true, true, true, true, true, true };
                // Writes the eight coils starting at address 0x49D, so the minimum record of every
                // channel is cleared together.
                var result = await _modbusRtuService.WriteCoils(new ModbusRequest<bool>
                (
                    DeviceAddress: deviceAddress,
                    RegisterAddress: 0x49D,
                    Data: coils
                ));
                if (!result.IsSuccess)
                {
                    _log?.SerialPortError(result.ResponseErrorInfo, result.ResponseErrorDetail);
                    return new BaseResponse(result.ResponseErrorDetail, result.ResponseErrorInfo);
                }
                return new BaseResponse();
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("清除历史最小数据记录异常", ex);
                return new BaseResponse(ex, "清除历史最小数据记录异常");
            }
        }

        #endregion 【清除历史最小值记录】

        #region 【清除历史最大值记录】

        /// <summary>
        /// 清除历史最大记录(所有通道)
        /// </summary>
        /// <param name="deviceAddress">设备Modbus站号</param>
        /// <returns>清除操作是否成功</returns>
        public async Task<BaseResponse> ClearHistoryMaxValueAsync(byte deviceAddress)
        {
            try
            {
                // One true per channel, as in the minimum-clear request.
                var coils = new bool[] { true, true, true, true, true, true, true, true };
                // Writes the eight coils starting at address 0x45A, so the maximum record of every
                // channel is cleared together.
                var result = await _modbusRtuService.WriteCoils(new ModbusRequest<bool>
                (
                    DeviceAddress: deviceAddress,
                    RegisterAddress: 0x45A,
                    Data: coils
                ));
                if (!result.IsSuccess)
                {
                    _log?.SerialPortError(result.ResponseErrorInfo, result.ResponseErrorDetail);
                    return new BaseResponse(result.ResponseErrorDetail, result.ResponseErrorInfo);
                }
                return new BaseResponse();
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("清除历史最大数据记录异常", ex);
                return new BaseResponse(ex, "清除历史最大数据记录异常");
            }
        }

        #endregion 【清除历史最大值记录】
    }
}
