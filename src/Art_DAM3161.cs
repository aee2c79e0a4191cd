/*
 * Drives the analog outputs of a 16-channel Modbus RTU I/O card by writing holding registers
 * through the injected IModbusRtuMaster. Each channel has one output-type register, counted up
 * from 986, and one output-value register, counted up from 791, so channel n maps to base + n − 1.
 * The single-channel and batch writers validate the channel numbers and the output type. The value
 * writers also check the value against that type's range before scaling it to a 0–4095 register
 * count. The Configure methods chain the type writer and then the value writer, and failures come
 * back as BaseResponse objects, logged when a log is supplied.
 */
using System;
using System.Threading.Tasks;
using ModbusLink.Core;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.DataCollection
{
    /// <summary>
    /// Art-DAM3161 I/O 卡设备类
    /// 使用 ModbusLink 库实现 Modbus RTU 协议通信
    /// 采用指令式设计，提供模拟量输出通道配置功能
    /// </summary>
    public class Art_DAM3161
    {
        #region 常量定义

        /// <summary>
        /// 模拟量输出通道数量
        /// </summary>
        public const int ChannelCount = 16;

        /// <summary>
        /// 输出值寄存器起始地址
        /// </summary>
        private const ushort OutputValueStartAddress = 791;

        /// <summary>
        /// 输出范围寄存器起始地址
        /// </summary>
        private const ushort OutputRangeStartAddress = 986;

        /// <summary>
        /// 输出值寄存器最大值（0-4095）
        /// </summary>
        private const ushort MaxOutputRegisterValue = 4095;

        #endregion

        #region 字段

        /// <summary>
        /// Optional; every log call goes through ?. so a null log simply skips logging.
        /// </summary>
        private readonly ISerialPortLog _log;
        /// <summary>
        /// Not null-checked here; every use sits inside a try block, so any exception it raises
        /// becomes a failed BaseResponse.
        /// </summary>
        private readonly IModbusRtuMaster _modbusRtuService;

        #endregion

        #region 构造函数

        /// <summary>
        /// 初始化 Art_DAM3161 设备实例
        /// </summary>
        /// <param name="modbusRtuService">ModbusLink RTU服务实例</param>
        /// <param name="log">日志记录器（可选）</param>
        public Art_DAM3161(IModbusRtuMaster modbusRtuService, ISerialPortLog log = null)
        {
            _log = log;
            _modbusRtuService = modbusRtuService;
        }

        #endregion

        #region 单通道控制方法

        /// <summary>
        /// 设置单通道输出类型
        /// </summary>
        /// <param name="deviceAddress">设备地址（从机ID，1-255）</param>
        /// <param name="channelNumber">通道号（1-16）</param>
        /// <param name="outputType">输出类型</param>
        /// <returns>基础响应结果</returns>
        public async Task<BaseResponse> WriteChannelOutputTypeAsync(byte deviceAddress, int channelNumber, Art_DAM3161OutputType outputType)
        {
            try
            {
                // Checked before anything is sent, so an out-of-range channel never reaches the
                // bus; these early validation returns are not logged.
                if (!IsValidChannelNumber(channelNumber))
                {
                    return new BaseResponse(new Exception($"通道号{channelNumber}超出范围（1-{ChannelCount}）"), "");
                }

                // The bounds lookup is the only place that decides which output types are
                // accepted; the bounds themselves are discarded here, only the true/false result
                // matters.
                if (!TryGetOutputRangeBounds(outputType, out _, out _))
                {
                    return new BaseResponse(new Exception($"不支持的输出类型：{outputType}"), "");
                }

                // Example: channel 1 writes register 986 and channel 16 writes register 1001.
                ushort registerAddress = (ushort)(OutputRangeStartAddress + channelNumber - 1);
                // The enum's numeric value is written as the register content, so each enum value
                // must equal the code the card expects for that range.
                var response = await _modbusRtuService.WriteHoldingRegisters(
                    new ModbusRequest<ushort>(deviceAddress, registerAddress, new ushort[] { (ushort)outputType })
                );

                // A failed Modbus response is logged with its own message and exception and
                // returned carrying that exception, with no retry.
                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    return new BaseResponse(response.Exception, $"配置{deviceAddress}通道{channelNumber}输出类型失败");
                }

                return new BaseResponse($"通道{channelNumber}输出类型配置为{outputType}成功");
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the Modbus call or by request construction are logged and
                // turned into a failed response instead of propagating.
                _log?.SerialPortError($"配置{deviceAddress}通道{channelNumber}输出类型异常：{ex.Message}");
                return new BaseResponse(ex, "配置输出类型异常");
            }
        }

        /// <summary>
        /// 设置单通道输出值
        /// </summary>
        /// <param name="deviceAddress">设备地址（从机ID，1-255）</param>
        /// <param name="channelNumber">通道号（1-16）</param>
        /// <param name="outputValue">输出值（需在当前输出类型量程范围内）</param>
        /// <param name="outputType">输出类型</param>
        /// <returns>基础响应结果</returns>
        public async Task<BaseResponse> WriteChannelOutputValueAsync(byte deviceAddress, int channelNumber, double outputValue, Art_DAM3161OutputType outputType)
        {
            try
            {
                if (!IsValidChannelNumber(channelNumber))
                {
                    return new BaseResponse(new Exception($"通道号{channelNumber}超出范围（1-{ChannelCount}）"), "");
                }

                // The bounds serve twice: for the range check below and for scaling the value into
                // a register count.
                if (!TryGetOutputRangeBounds(outputType, out var minValue, out var maxValue))
                {
                    return new BaseResponse(new Exception($"不支持的输出类型：{outputType}"), "");
                }

                // NaN needs its own test because every comparison with NaN is false and it would
                // pass the < and > checks; the range itself is inclusive, so both ends are valid
                // values.
                if (double.IsNaN(outputValue) || double.IsInfinity(outputValue) || outputValue < minValue || outputValue > maxValue)
                {
                    return new BaseResponse(new Exception($"输出值{outputValue}超出{outputType}量程范围（{minValue}-{maxValue}）"), "");
                }

                // Scaling uses the outputType argument, not whatever type the card currently holds
                // for the channel, so the caller must pass the type the channel is configured for
                // or the value is scaled against the wrong range.
                ushort registerValue = ConvertToRegisterValue(outputValue, minValue, maxValue);
                // Example: channel 1 writes register 791 and channel 16 writes register 806.
                ushort registerAddress = (ushort)(OutputValueStartAddress + channelNumber - 1);
                var response = await _modbusRtuService.WriteHoldingRegisters(
                    new ModbusRequest<ushort>(deviceAddress, registerAddress, new ushort[] { registerValue })
                );

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    return new BaseResponse(response.Exception, $"配置{deviceAddress}通道{channelNumber}输出值失败");
                }

                return new BaseResponse($"通道{channelNumber}输出值配置为{outputValue}成功");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"配置{deviceAddress}通道{channelNumber}输出值异常：{ex.Message}");
                return new BaseResponse(ex, "配置输出值异常");
            }
        }

        /// <summary>
        /// 一次性配置单通道（同时设置输出类型和输出值）
        /// </summary>
        /// <param name="deviceAddress">设备地址（从机ID，1-255）</param>
        /// <param name="channelNumber">通道号（1-16）</param>
        /// <param name="outputType">输出类型</param>
        /// <param name="outputValue">输出值（需在输出类型量程范围内）</param>
        /// <returns>基础响应结果</returns>
        public async Task<BaseResponse> ConfigureChannelAsync(byte deviceAddress, int channelNumber, 
            Art_DAM3161OutputType outputType, double outputValue)
        {
            // The type is written first so the value is then written for the range the channel has
            // just been set to; if the type write fails, the value is never sent.
            var typeResult = await WriteChannelOutputTypeAsync(deviceAddress, channelNumber, outputType);
            if (!typeResult.IsSuccess)
            {
                return typeResult;
            }

            // If this second write fails, the new output type already written stays in place;
            // nothing reverts it.
            var valueResult = await WriteChannelOutputValueAsync(deviceAddress, channelNumber, outputValue, outputType);
            if (!valueResult.IsSuccess)
            {
                return valueResult;
            }

            // Reached only when both the type write and the value write succeeded.
            return new BaseResponse($"通道{channelNumber}配置成功");
        }

        #endregion

        #region 批量通道控制方法

        /// <summary>
        /// 批量配置连续通道的输出类型
        /// </summary>
        /// <param name="deviceAddress">设备地址（从机ID，1-255）</param>
        /// <param name="startChannelNumber">起始通道号（1-16）</param>
        /// <param name="channelCount">通道数量（1-16）</param>
        /// <param name="outputType">输出类型</param>
        /// <returns>基础响应结果</returns>
        public async Task<BaseResponse> WriteChannelsOutputTypeAsync(byte deviceAddress, int startChannelNumber, 
            int channelCount, Art_DAM3161OutputType outputType)
        {
            try
            {
                // Validates the start channel, the count and that the last channel stays within
                // 16; endChannelNumber is only meaningful when this returns true.
                if (!TryValidateChannelRange(startChannelNumber, channelCount, out var endChannelNumber, out var rangeError))
                {
                    return new BaseResponse(new Exception(rangeError), "");
                }

                if (!TryGetOutputRangeBounds(outputType, out _, out _))
                {
                    return new BaseResponse(new Exception($"不支持的输出类型：{outputType}"), "");
                }

                // Label used only in log and result messages, e.g. "通道3" for one channel or
                // "通道3-6" for four.
                string channelRange = channelCount == 1 ? $"通道{startChannelNumber}" : $"通道{startChannelNumber}-{endChannelNumber}";
                // One register per channel, all holding the same type code, so a single
                // multi-register write covers the whole contiguous block.
                ushort[] registerValues = new ushort[channelCount];
                for (int i = 0; i < registerValues.Length; i++)
                {
                    registerValues[i] = (ushort)outputType;
                }

                // Example: start 3 with count 4 writes registers 988 through 991 in one request.
                ushort registerAddress = (ushort)(OutputRangeStartAddress + startChannelNumber - 1);
                var response = await _modbusRtuService.WriteHoldingRegisters(
                    new ModbusRequest<ushort>(deviceAddress, registerAddress, registerValues)
                );

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    return new BaseResponse(response.Exception, $"批量配置{deviceAddress}{channelRange}输出类型失败");
                }

                return new BaseResponse($"{channelRange}输出类型配置为{outputType}成功");
            }
            catch (Exception ex)
            {
                // Logged with the start channel and count, since the channel label may not have
                // been built when the exception occurred.
                _log?.SerialPortError($"批量配置{deviceAddress}通道{startChannelNumber}起{channelCount}个通道输出类型异常：{ex.Message}");
                return new BaseResponse(ex, "批量配置通道输出类型异常");
            }
        }

        /// <summary>
        /// 批量配置连续通道的输出值
        /// </summary>
        /// <param name="deviceAddress">设备地址（从机ID，1-255）</param>
        /// <param name="startChannelNumber">起始通道号（1-16）</param>
        /// <param name="channelCount">通道数量（1-16）</param>
        /// <param name="outputValue">输出值（统一值，需在输出类型量程范围内）</param>
        /// <param name="outputType">输出类型</param>
        /// <returns>基础响应结果</returns>
        public async Task<BaseResponse> WriteChannelsOutputValueAsync(byte deviceAddress, int startChannelNumber, int channelCount, double outputValue, Art_DAM3161OutputType outputType)
        {
            try
            {
                if (!TryValidateChannelRange(startChannelNumber, channelCount, out var endChannelNumber, out var rangeError))
                {
                    return new BaseResponse(new Exception(rangeError), "");
                }

                if (!TryGetOutputRangeBounds(outputType, out var minValue, out var maxValue))
                {
                    return new BaseResponse(new Exception($"不支持的输出类型：{outputType}"), "");
                }

                if (double.IsNaN(outputValue) || double.IsInfinity(outputValue) || outputValue < minValue || outputValue > maxValue)
                {
                    return new BaseResponse(new Exception($"输出值{outputValue}超出{outputType}量程范围（{minValue}-{maxValue}）"), "");
                }

                string channelRange = channelCount == 1 ? $"通道{startChannelNumber}" : $"通道{startChannelNumber}-{endChannelNumber}";
                // The value is scaled once and copied into every slot, so all channels in the
                // block receive the same output.
                ushort registerValue = ConvertToRegisterValue(outputValue, minValue, maxValue);
                ushort[] registerValues = new ushort[channelCount];
                for (int i = 0; i < registerValues.Length; i++)
                {
                    registerValues[i] = registerValue;
                }

                // Example: start 5 with count 3 writes registers 795 through 797.
                ushort registerAddress = (ushort)(OutputValueStartAddress + startChannelNumber - 1);
                var response = await _modbusRtuService.WriteHoldingRegisters(
                    new ModbusRequest<ushort>(deviceAddress, registerAddress, registerValues)
                );

                if (!response.IsSuccess)
                {
                    _log?.SerialPortError(response.Message, response.Exception);
                    return new BaseResponse(response.Exception, $"批量配置{deviceAddress}{channelRange}输出值失败");
                }

                return new BaseResponse($"{channelRange}输出值配置为{outputValue}成功");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"批量配置{deviceAddress}通道{startChannelNumber}起{channelCount}个通道输出值异常：{ex.Message}");
                return new BaseResponse(ex, "批量配置通道输出值异常");
            }
        }

        /// <summary>
        /// 批量配置连续通道（同时设置输出类型和输出值）
        /// </summary>
        /// <param name="deviceAddress">设备地址（从机ID，1-255）</param>
        /// <param name="startChannelNumber">起始通道号（1-16）</param>
        /// <param name="channelCount">通道数量（1-16）</param>
        /// <param name="outputType">输出类型</param>
        /// <param name="outputValue">输出值（统一值，需在输出类型量程范围内）</param>
        /// <returns>基础响应结果</returns>
        public async Task<BaseResponse> ConfigureChannelsAsync(byte deviceAddress, int startChannelNumber, 
            int channelCount, Art_DAM3161OutputType outputType, double outputValue)
        {
            // Same order as the single-channel version: the whole block's type is written before
            // any value, and a failure stops before the value write.
            var typeResult = await WriteChannelsOutputTypeAsync(deviceAddress, startChannelNumber, channelCount, outputType);
            if (!typeResult.IsSuccess)
            {
                return typeResult;
            }

            var valueResult = await WriteChannelsOutputValueAsync(deviceAddress, startChannelNumber, channelCount, outputValue, outputType);
            if (!valueResult.IsSuccess)
            {
                return valueResult;
            }

            // Recomputed with the same formula TryValidateChannelRange uses; both batch writes
            // already validated the range by this point.
            int endChannelNumber = startChannelNumber + channelCount - 1;
            return new BaseResponse(channelCount == 1 ? $"通道{startChannelNumber}配置成功" : $"通道{startChannelNumber}-{endChannelNumber}配置成功");
        }

        #endregion

        #region 方法

        /// <summary>
        /// 校验通道范围是否有效
        /// </summary>
        private static bool TryValidateChannelRange(int startChannelNumber, int channelCount, out int endChannelNumber, out string errorMessage)
        {
            // Assigned up front so the out parameter has a value on the two early failure paths.
            endChannelNumber = 0;

            if (!IsValidChannelNumber(startChannelNumber))
            {
                errorMessage = $"起始通道号{startChannelNumber}超出范围（1-{ChannelCount}）";
                return false;
            }

            // The count alone must be 1–16, even before checking where the block ends.
            if (channelCount < 1 || channelCount > ChannelCount)
            {
                errorMessage = $"通道数量{channelCount}超出范围（1-{ChannelCount}）";
                return false;
            }

            // Example: start 10 with count 8 ends at 17, which exceeds 16 and fails; start 10 with
            // count 7 ends at 16 and passes.
            endChannelNumber = startChannelNumber + channelCount - 1;
            if (endChannelNumber > ChannelCount)
            {
                errorMessage = $"通道范围{startChannelNumber}-{endChannelNumber}超出范围（1-{ChannelCount}）";
                return false;
            }

            // Null signals success; callers read the message only when this returns false.
            errorMessage = null;
            return true;
        }

        /// <summary>
        /// 校验通道号是否在有效范围内
        /// </summary>
        private static bool IsValidChannelNumber(int channelNumber)
        {
            // Inclusive range 1–16, matching ChannelCount.
            return channelNumber >= 1 && channelNumber <= ChannelCount;
        }

        /// <summary>
        /// 根据输出类型获取量程上下限
        /// </summary>
        private static bool TryGetOutputRangeBounds(Art_DAM3161OutputType outputType, out double minValue, out double maxValue)
        {
            // Only these four types are accepted by every writer; any other value, including an
            // undefined integer cast to the enum, returns false.
            switch (outputType)
            {
                case Art_DAM3161OutputType.Current0To20mA:
                    minValue = 0.0;
                    maxValue = 20.0;
                    return true;
                // This range starts at 4, so 4 mA scales to register 0 and values below 4 are
                // rejected.
                case Art_DAM3161OutputType.Current4To20mA:
                    minValue = 4.0;
                    maxValue = 20.0;
                    return true;
                case Art_DAM3161OutputType.Voltage0To5V:
                    minValue = 0.0;
                    maxValue = 5.0;
                    return true;
                case Art_DAM3161OutputType.Voltage0To10V:
                    minValue = 0.0;
                    maxValue = 10.0;
                    return true;
                default:
                    // These 0/0 bounds are never used for scaling because every caller returns on
                    // false first, which keeps ConvertToRegisterValue from dividing by zero.
                    minValue = 0.0;
                    maxValue = 0.0;
                    return false;
            }
        }

        /// <summary>
        /// 根据输出范围将输出值转换为对应寄存器值
        /// </summary>
        private static ushort ConvertToRegisterValue(double outputValue, double minValue, double maxValue)
        {
            // Linear scaling of the value's position in the range onto 0–4095; example: 12 mA on
            // 4–20 mA gives (12 − 4) / (20 − 4) × 4095 = 2047.5.
            double registerValue = (outputValue - minValue) / (maxValue - minValue) * MaxOutputRegisterValue;
            // Math.Round sends midpoints to the even neighbour, so 2047.5 becomes 2048; Math.Min
            // caps the result at 4095, and the callers' inclusive range check keeps it from going
            // negative.
            return (ushort)Math.Min((int)Math.Round(registerValue), MaxOutputRegisterValue);
        }

        #endregion
    }
}
