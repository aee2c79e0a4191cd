/*
 * Wraps one Modbus RTU acquisition device behind async calls. It reads eight input registers from
 * one of three blocks (live, history minimum, history maximum) and writes baud-rate and parity
 * codes to holding registers. It clears either history block by writing eight coils. Every read
 * passes each raw 16-bit register through RegDataConvert, which uses a multiplier, an offset and a
 * precision fixed once in the constructor. Every operation turns a failed bus result or a thrown
 * exception into a BaseResponse carrying the exception and message, logging it when a logger was
 * supplied, so callers inspect the response instead of catching.
 */
using ModbusLink.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.DataCollection
{
    public class Art_DAM3153N
    {
        private readonly ISerialPortLog _log;
        private readonly IModbusRtuMaster _modbusRtuService;

        /// <summary>
        /// Full-scale magnitude: with _isNegative the converted output spans -_readRange to
        /// +_readRange, otherwise 0 to _readRange.
        /// </summary>
        private readonly int _readRange; // 读取量程
        private readonly bool _isNegative; // 正负可选
        private readonly double _multiplier;  // 乘数
        private readonly double _offset;      // 偏移量
        /// <summary>
        /// Applied in RegDataConvert by truncating toward zero, not rounding, so 1.23456 with 3
        /// places becomes 1.234, not 1.235.
        /// </summary>
        private readonly int _decimalPlaces; // 小数保留位数（如2位→100，0位→1）

        /// <summary>
        /// Maps each supported baud rate to the code written to holding register 0x85; its keys
        /// also decide what WriteBaudRateAsync accepts and what GetBaudRateList reports.
        /// </summary>
        private readonly Dictionary<BaudRates, byte> _baudRateValue = new Dictionary<BaudRates, byte>
        {
            [BaudRates.BR1200] = 0x00,
            [BaudRates.BR2400] = 0x01,
            [BaudRates.BR4800] = 0x02,
            [BaudRates.BR9600] = 0x03, // 默认
            [BaudRates.BR19200] = 0x04,
            [BaudRates.BR38400] = 0x05,
            [BaudRates.BR57600] = 0x06,
            [BaudRates.BR115200] = 0x07
        };

        /// <summary>
        /// Maps each supported parity to the code written to holding register 0x86; its keys gate
        /// WriteParityAsync and feed GetParityList.
        /// </summary>
        private readonly Dictionary<Paritys, byte> _parityValue = new Dictionary<Paritys, byte>
        {
            [Paritys.None] = 0x00,  // 默认
            [Paritys.Even] = 0x01,
            [Paritys.Odd] = 0x02
        };

        /// <summary>
        /// Returns a new list of the table's keys, so a caller that edits it does not change which
        /// rates are accepted.
        /// </summary>
        public List<BaudRates> GetBaudRateList()
        {
            return _baudRateValue.Keys.ToList();
        }

        public List<Paritys> GetParityList()
        {
            return _parityValue.Keys.ToList();
        }

        /// <summary>
        /// All scaling is computed here once and nothing is mutated afterwards. If log is null,
        /// failures are reported only through the returned responses.
        /// </summary>
        public Art_DAM3153N(IModbusRtuMaster modbusRtuService, int readRange, bool isNegative = false, ISerialPortLog log = null, int decimalPlaces = 3)
        {
            // 🔧 参数校验
            if (decimalPlaces < 0)
            {
                // This is the only argument checked, and it is checked before any field is
                // assigned.
                throw new ArgumentOutOfRangeException(nameof(decimalPlaces), decimalPlaces, "小数保留位数不能为负数");
            }

            _log = log;
            _modbusRtuService = modbusRtuService;
            _isNegative = isNegative;
            _readRange = readRange;
            _decimalPlaces = decimalPlaces;

            // Unsigned, range 10: multiplier 10/65535, so raw 0 gives 0 and raw 65535 gives 10.
            // Signed, range 10: multiplier 20/65535 with offset 10 subtracted, so raw 0 gives -10,
            // raw 65535 gives +10 and mid-scale 32768 gives about 0.00015.
            _multiplier = _isNegative ? (_readRange * 2 / 65535.0) : (_readRange / 65535.0);
            _offset = _isNegative ? _readRange : 0;
        }

        /// <summary>
        /// Linear scaling first, then truncation to _decimalPlaces digits.
        /// </summary>
        private double RegDataConvert(ushort regData)
        {
            double value = regData * _multiplier - _offset;


            double factor = Math.Pow(10.0, _decimalPlaces);
            // Signed range 10 with 3 places: raw 32768 gives 0.00015259, times 1000 is 0.15,
            // truncated to 0, so the result is 0.0. A negative value such as -1.23456 becomes
            // -1.234 because truncation moves toward zero.
            return Math.Truncate(value * factor) / factor;
        }


        /// <summary>
        /// 读取实时采集数据
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        public async Task<BaseResponse<double[]>> ReadRealTimeValueAsync(byte deviceAddress)
        {
            try
            {
                // Eight consecutive input registers starting at 0x0000 become eight converted
                // values in register order.
                var readResult = await _modbusRtuService.ReadInputRegisters<ushort>(ModbusRequest<ushort>.ReadCreate(deviceAddress, 0x0000, 0x0008));

                // On a bus-level failure nothing is converted and the response carries null data
                // with the master's exception and message.
                if (!readResult.IsSuccess)
                {
                    _log?.SerialPortError(readResult.Message, readResult.Exception);
                    return new BaseResponse<double[]>(null, readResult.Exception, readResult.Message);
                }

                // Each register is converted independently through RegDataConvert.
                return new BaseResponse<double[]>(readResult.Data.Select(RegDataConvert).ToArray());
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("读取实时采集数据异常", ex);
                return new BaseResponse<double[]>(null, ex, "读取实时采集数据异常");
            }
        }

        /// <summary>
        /// 写入波特率
        /// </summary>
        /// <param name="deviceAddress">设备地址（仅支持广播地址255）</param>
        public async Task<BaseResponse> WriteBaudRateAsync(byte deviceAddress, BaudRates baudRate)
        {
            try
            {
                // An unlisted value fails at once, without logging and without sending anything on
                // the bus.
                if (!_baudRateValue.ContainsKey(baudRate))
                {
                    return new BaseResponse(new Exception($"不支持的波特率：{baudRate}"));
                }

                // The one-byte code is widened to ushort and written as a single holding register
                // at 0x85.
                var writeResult = await _modbusRtuService.WriteHoldingRegisters<ushort>(new ModbusRequest<ushort>(deviceAddress, 0x85, new ushort[] { _baudRateValue[baudRate] }));

                if (!writeResult.IsSuccess)
                {
                    _log?.SerialPortError(writeResult.Message, writeResult.Exception);
                    return new BaseResponse(writeResult.Exception, writeResult.Message);
                }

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
        /// <param name="deviceAddress">设备地址（仅支持广播地址255）</param>
        public async Task<BaseResponse> WriteParityAsync(byte deviceAddress, Paritys parity)
        {
            try
            {
                // An unlisted parity fails at once, without logging or bus traffic.
                if (!_parityValue.ContainsKey(parity))
                {
                    return new BaseResponse(new Exception($"不支持的校验位：{parity}"));
                }

                // The code goes out as a single holding register at 0x86.
                var writeResult = await _modbusRtuService.WriteHoldingRegisters<ushort>(new ModbusRequest<ushort>(deviceAddress, 0x86, new ushort[] { _parityValue[parity] }));

                if (!writeResult.IsSuccess)
                {
                    _log?.SerialPortError(writeResult.Message, writeResult.Exception);
                    return new BaseResponse(writeResult.Exception, writeResult.Message);
                }

                return new BaseResponse();
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("写入校验位异常", ex);
                return new BaseResponse(ex, "写入校验位异常");
            }
        }

        /// <summary>
        /// 读取历史最小数据
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        public async Task<BaseResponse<double[]>> ReadHistoryMinValueAsync(byte deviceAddress)
        {
            try
            {
                // Same eight-register read and conversion as the live read, starting at 0x0124.
                var readResult = await _modbusRtuService.ReadInputRegisters<ushort>(ModbusRequest<ushort>.ReadCreate(deviceAddress, 0x0124, 0x0008));

                if (!readResult.IsSuccess)
                {
                    _log?.SerialPortError(readResult.Message, readResult.Exception);
                    return new BaseResponse<double[]>(null, readResult.Exception, readResult.Message);
                }

                return new BaseResponse<double[]>(readResult.Data.Select(RegDataConvert).ToArray());
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("读取历史最小数据异常", ex);
                return new BaseResponse<double[]>(null, ex, "读取历史最小数据异常");
            }
        }

        /// <summary>
        /// 读取历史最大数据
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        public async Task<BaseResponse<double[]>> ReadHistoryMaxValueAsync(byte deviceAddress)
        {
            try
            {
                // Same eight-register read and conversion as the live read, starting at 0x00E1.
                var readResult = await _modbusRtuService.ReadInputRegisters<ushort>(ModbusRequest<ushort>.ReadCreate(deviceAddress, 0x00E1, 0x0008));

                if (!readResult.IsSuccess)
                {
                    _log?.SerialPortError(readResult.Message, readResult.Exception);
                    return new BaseResponse<double[]>(null, readResult.Exception, readResult.Message);
                }

                return new BaseResponse<double[]>(readResult.Data.Select(RegDataConvert).ToArray());
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("读取历史最大数据异常", ex);
                return new BaseResponse<double[]>(null, ex, "读取历史最大数据异常");
            }
        }

        /// <summary>
        /// 清除历史最小数据记录
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        public async Task<BaseResponse> ClearHistoryMinValueAsync(byte deviceAddress)
        {
            try
            {
                // Eight coils, all set true, sent in one write request.
                var coilData = new bool[] { true, true, true, true, true, true, true, true };

                // The coil block starts at 0x049D.
                var writeResult = await _modbusRtuService.WriteCoils(new ModbusRequest<bool>(deviceAddress, 0x049D, coilData));

                if (!writeResult.IsSuccess)
                {
                    _log?.SerialPortError(writeResult.Message, writeResult.Exception);
                    return new BaseResponse(writeResult.Exception, writeResult.Message);
                }

                return new BaseResponse();
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("清除历史最小数据记录异常", ex);
                return new BaseResponse(ex, "清除历史最小数据记录异常");
            }
        }

        /// <summary>
        /// 清除历史最大数据记录
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        public async Task<BaseResponse> ClearHistoryMaxValueAsync(byte deviceAddress)
        {
            try
            {
                // Eight coils, all set true, sent in one write request.
                var coilData = new bool[] { true, true, true, true, true, true, true, true };

                // The coil block starts at 0x045A.
                var writeResult = await _modbusRtuService.WriteCoils(new ModbusRequest<bool>(deviceAddress, 0x045A, coilData));

                if (!writeResult.IsSuccess)
                {
                    _log?.SerialPortError(writeResult.Message, writeResult.Exception);
                    return new BaseResponse(writeResult.Exception, writeResult.Message);
                }

                return new BaseResponse();
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("清除历史最大数据记录异常", ex);
                return new BaseResponse(ex, "清除历史最大数据记录异常");
            }
        }
    }
}
