/*
 * Wraps the same kind of Modbus RTU device as Art_DAM3153N, but only for live reads and baud-rate
 * and parity writes. Precision is fixed at two truncated decimal places, and the constructor
 * checks no arguments. Raw registers are scaled by a multiplier and offset computed once at
 * construction. Bus failures and thrown exceptions come back as BaseResponse values rather than
 * exceptions, logged when a logger was supplied.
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
    public class Art_DAM3159HA
    {
        private readonly ISerialPortLog _log;
        private readonly IModbusRtuMaster _modbusRtuService;

        /// <summary>
        /// Full-scale magnitude: signed mode yields -_readRange to +_readRange, unsigned mode 0 to
        /// _readRange.
        /// </summary>
        private readonly int _readRange; // 读取量程
        private readonly bool _isNegative; // 正负可选
        private readonly double _multiplier;  // 乘数
        private readonly double _offset;      // 偏移量

        /// <summary>
        /// Codes written to holding register 0x85; the keys also decide which rates
        /// WriteBaudRateAsync accepts.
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
        /// Codes written to holding register 0x86; the keys gate WriteParityAsync.
        /// </summary>
        private readonly Dictionary<Paritys, byte> _parityValue = new Dictionary<Paritys, byte>
        {
            [Paritys.None] = 0x00,  // 默认
            [Paritys.Even] = 0x01,
            [Paritys.Odd] = 0x02
        };

        public List<BaudRates> GetBaudRateList()
        {
            return _baudRateValue.Keys.ToList();
        }

        public List<Paritys> GetParityList()
        {
            return _parityValue.Keys.ToList();
        }

        /// <summary>
        /// Signed mode doubles the multiplier and subtracts the full range, so raw 0 maps to
        /// -_readRange and raw 65535 to +_readRange. A null log leaves failures visible only in the
        /// returned responses.
        /// </summary>
        public Art_DAM3159HA(IModbusRtuMaster modbusRtuService, int readRange, bool isNegative = false, ISerialPortLog log = null)
        {
            _log = log;
            _modbusRtuService = modbusRtuService;
            _isNegative = isNegative;
            _readRange = readRange;

            _multiplier = _isNegative ? (_readRange * 2 / 65535.0) : (_readRange / 65535.0);
            _offset = _isNegative ? _readRange : 0;
        }

        private double RegDataConvert(ushort regData)
        {
            // Two places, truncated toward zero. Unsigned range 20: raw 40000 gives 12.20722,
            // times 100 is 1220.72, truncated to 1220, so the result is 12.2.
            return Math.Truncate((regData * _multiplier - _offset) * 100.0) / 100.0;
        }

        /// <summary>
        /// 读取实时采集数据
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        public async Task<BaseResponse<double[]>> ReadRealTimeValueAsync(byte deviceAddress)
        {
            try
            {
                // Eight input registers from 0x0000 give eight converted values in register order.
                // On failure the response holds null data plus the master's exception and message.
                var readResult = await _modbusRtuService.ReadInputRegisters<ushort>(ModbusRequest<ushort>.ReadCreate(deviceAddress, 0x0000, 0x0008));

                if (!readResult.IsSuccess)
                {
                    _log?.SerialPortError(readResult.Message, readResult.Exception);
                    return new BaseResponse<double[]>(null, readResult.Exception, readResult.Message);
                }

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
                // An unsupported rate returns a failure before anything is sent, and nothing is
                // logged.
                if (!_baudRateValue.ContainsKey(baudRate))
                {
                    return new BaseResponse(new Exception($"不支持的波特率：{baudRate}"));
                }

                // Writes the widened code as one holding register at 0x85.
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
                // An unsupported parity returns a failure before any bus traffic, without logging.
                if (!_parityValue.ContainsKey(parity))
                {
                    return new BaseResponse(new Exception($"不支持的校验位：{parity}"));
                }

                // Writes the widened code as one holding register at 0x86.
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
    }
}
