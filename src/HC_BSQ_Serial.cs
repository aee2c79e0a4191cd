/*
 * Talks to an HC-BSQ scale over a serial port using its ASCII line protocol. The protocol has two
 * modes, fixed when the object is built. In Response mode each read sends a two-letter command,
 * optionally with an address prefix, and parses the one line that comes back. In Stream mode
 * nothing is sent, and reads take the next parseable line the scale pushes on its own. Every reply
 * line is parsed by ParseFrame into an HC_BSQ_Frame, which holds two header codes, a weight and a
 * unit. Status and unit are then derived from that frame.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RJCP.IO.Ports;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.DataCollection
{
    /// <summary>
    /// HC-BSQ 数据帧内部结构
    /// </summary>
    internal class HC_BSQ_Frame
    {
        /// <summary>
        /// 稳定性/极限状态（ST/US/OV）
        /// </summary>
        public string Header1 { get; set; }

        /// <summary>
        /// 数据类型（NT/GS/TR/UW/UP/PR）
        /// </summary>
        public string Header2 { get; set; }

        /// <summary>
        /// 重量数值
        /// </summary>
        public double Weight { get; set; }

        /// <summary>
        /// 单位
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// 原始数据
        /// </summary>
        public string RawData { get; set; }
    }

    /// <summary>
    /// HC-BSQ 电子秤串口协议实现
    /// </summary>
    public class HC_BSQ_Serial : IElectronicScale
    {
        #region 私有字段

        /// <summary>
        /// Optional logger; used only through ?.
        /// </summary>
        private readonly ISerialPortLog _log;
        private readonly SerialPortStream _serialPort;
        /// <summary>
        /// Fixed per instance; it decides whether the read methods send a query first or only
        /// listen.
        /// </summary>
        private readonly HC_BSQ_SerialMode _mode;

        /// <summary>
        /// 数据帧头正则：ST/US/OV,NT/GS/TR/UW/UP/PR,+XXXXXX.XXkg
        /// </summary>
        private static readonly Regex FrameHeaderRegex = new Regex(
            @"^(ST|US|OV),(NT|GS|TR|UW|UP|PR),(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// 单位匹配正则
        /// </summary>
        private static readonly Regex UnitSuffixRegex = new Regex(
            @"(kg|g|lb|oz)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        #endregion

        #region 构造函数

        /// <summary>
        /// 初始化 HC-BSQ 串口连接
        /// </summary>
        /// <param name="serialPort">串口流对象</param>
        /// <param name="mode">链路模式（默认 Response）</param>
        /// <param name="log">日志接口</param>
        public HC_BSQ_Serial(SerialPortStream serialPort, HC_BSQ_SerialMode mode = HC_BSQ_SerialMode.Response, ISerialPortLog log = null)
        {
            _log = log;
            // The port is required, unlike the logger. A null port throws here rather than on the
            // first read.
            _serialPort = serialPort ?? throw new ArgumentNullException(nameof(serialPort));
            _mode = mode;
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
                HC_BSQ_Frame frame;

                if (_mode == HC_BSQ_SerialMode.Response)
                {
                    string cmd;
                    // RN, RG and RT query net, gross and tare weight. Any other type falls back to
                    // RN.
                    switch (weightType)
                    {
                        case ScaleWeightType.Net:
                            cmd = "RN";
                            break;
                        case ScaleWeightType.Gross:
                            cmd = "RG";
                            break;
                        case ScaleWeightType.Tare:
                            cmd = "RT";
                            break;
                        default:
                            cmd = "RN";
                            break;
                    }

                    frame = await SendAndReceiveFrameAsync(deviceAddress, cmd);
                }
                else
                {
                    // In Stream mode weightType is not used. The value is from whichever frame
                    // arrives next, whatever its data type.
                    frame = await ReadNextFrameAsync();
                }

                // Null means the reply line, or up to ten streamed lines, could not be parsed.
                if (frame == null)
                {
                    return new BaseResponse<double>(0.0, new Exception("未能获取有效数据帧"), "读取称重数据失败");
                }

                return new BaseResponse<double>(frame.Weight, "读取成功");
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
                HC_BSQ_Frame frame;

                if (_mode == HC_BSQ_SerialMode.Response)
                {
                    // Status comes from the header of an ordinary net-weight reply.
                    frame = await SendAndReceiveFrameAsync(deviceAddress, "RN");
                }
                else
                {
                    frame = await ReadNextFrameAsync();
                }

                if (frame == null)
                {
                    return new BaseResponse<ScaleStatus>(null, new Exception("未能获取有效数据帧"), "读取状态数据失败");
                }

                var status = ParseStatusFromFrame(frame);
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
        public Task<BaseResponse<ScaleAccumulate>> ReadAccumulateAsync(byte deviceAddress)
        {
            // Completes at once without touching the port.
            _log?.SerialPortWarn("HC-BSQ 串口协议不支持读取累计数据");
            return Task.FromResult(new BaseResponse<ScaleAccumulate>(null, new NotSupportedException("HC-BSQ 串口协议不支持读取累计数据"), ""));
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
                HC_BSQ_Frame frame;

                if (_mode == HC_BSQ_SerialMode.Response)
                {
                    // The unit is read from the suffix of a net-weight reply.
                    frame = await SendAndReceiveFrameAsync(deviceAddress, "RN");
                }
                else
                {
                    frame = await ReadNextFrameAsync();
                }

                // A frame can parse with no unit when the weight text has no known suffix. That is
                // also treated as a failure here.
                if (frame == null || string.IsNullOrEmpty(frame.Unit))
                {
                    return new BaseResponse<ScaleUnit>(ScaleUnit.Unknown, new Exception("未能获取有效单位数据"), "读取单位失败");
                }

                var unit = ParseUnitString(frame.Unit);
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
                string cmd;
                // Zero, tare and unit switch have serial commands. Print, ClearAccumulate and any
                // other value are reported as not supported.
                switch (command)
                {
                    case ScaleCommand.Zero:
                        cmd = "SZ";
                        break;
                    case ScaleCommand.Tare:
                        cmd = "ST";
                        break;
                    case ScaleCommand.SwitchUnit:
                        cmd = "SU";
                        break;
                    default:
                        cmd = null;
                        break;
                }

                if (cmd == null)
                {
                    _log?.SerialPortWarn($"HC-BSQ 串口协议不支持命令: {command}");
                    return new BaseResponse(new NotSupportedException($"HC-BSQ 串口协议不支持命令: {command}"), "");
                }

                // Only writes the command and does not wait for a reply, so success means the
                // bytes were sent and flushed.
                await SendCommandAsync(deviceAddress, cmd);
                return new BaseResponse("命令执行成功");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"写入命令异常: {ex.Message}", ex);
                return new BaseResponse(ex, $"写入命令时发生异常");
            }
        }

        #endregion

        #region 私有方法 - 通信

        /// <summary>
        /// 发送命令
        /// </summary>
        private async Task SendCommandAsync(byte deviceAddress, string command)
        {
            // Addresses 0 and 1 send the bare command. Higher addresses get '@' plus at least two
            // digits, so address 5 with RN gives "@05RN\r\n".
            string cmdLine = deviceAddress > 1 ? $"@{deviceAddress:D2}{command}" : command;
            // Always true for the fixed commands used here; it makes sure each command ends in a
            // single CR LF.
            if (!cmdLine.EndsWith("\r\n"))
            {
                cmdLine += "\r\n";
            }

            _log?.SerialPortInfo($"串口{_serialPort.PortName}发送: {cmdLine.TrimEnd()}");
            byte[] cmdBytes = System.Text.Encoding.ASCII.GetBytes(cmdLine);
            await _serialPort.WriteAsync(cmdBytes, 0, cmdBytes.Length);
            await _serialPort.FlushAsync();
        }

        /// <summary>
        /// 异步读取一行数据
        /// </summary>
        private async Task<string> ReadLineAsync()
        {
            // The blocking ReadLine runs on a pool thread, so the caller can await without
            // blocking itself.
            string line = await Task.Run(() => _serialPort.ReadLine());
            _log?.SerialPortInfo($"串口{_serialPort.PortName}接收: {line}");
            // A null line passes through as null, and ParseFrame treats it as no frame.
            return line?.Trim();
        }

        /// <summary>
        /// 发送命令并接收响应帧（Response 模式）
        /// </summary>
        private async Task<HC_BSQ_Frame> SendAndReceiveFrameAsync(byte deviceAddress, string command)
        {
            // Unread bytes are discarded before sending, so the next line read is the reply and
            // not an older line still in the buffer.
            _serialPort.DiscardInBuffer();
            await SendCommandAsync(deviceAddress, command);

            string line = await ReadLineAsync();
            return ParseFrame(line);
        }

        /// <summary>
        /// 读取下一帧数据（Stream 模式）
        /// </summary>
        private async Task<HC_BSQ_Frame> ReadNextFrameAsync()
        {
            // Reads at most ten lines looking for one that parses, then returns null. Lines that
            // fail to parse are logged by ParseFrame and skipped.
            int maxRetries = 10;
            for (int i = 0; i < maxRetries; i++)
            {
                string line = await ReadLineAsync();
                var frame = ParseFrame(line);
                if (frame != null)
                {
                    return frame;
                }
            }

            return null;
        }

        #endregion

        #region 私有方法 - 数据解析

        /// <summary>
        /// 解析数据帧
        /// </summary>
        private HC_BSQ_Frame ParseFrame(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return null;
            }

            if (line.StartsWith("@"))
            {
                // Removes '@' and the next two characters, matching the two-digit prefix
                // SendCommandAsync writes for addresses 2 to 99.
                line = line.Substring(3);
            }

            Match match = FrameHeaderRegex.Match(line);
            if (!match.Success)
            {
                _log?.SerialPortWarn($"数据帧头部解析失败: {line}");
                return null;
            }

            // Headers are upper-cased so the later comparisons work whatever case the device
            // sends.
            string header1 = match.Groups[1].Value.ToUpperInvariant();
            string header2 = match.Groups[2].Value.ToUpperInvariant();
            string weightPart = match.Groups[3].Value.Trim();

            string unit = "";
            string weightNumberPart = weightPart;

            Match unitMatch = UnitSuffixRegex.Match(weightPart);
            if (unitMatch.Success)
            {
                unit = unitMatch.Groups[1].Value.ToLowerInvariant();
                // The number is the text before the unit. For "+000012.50kg", "kg" matches at
                // index 10, which leaves "+000012.50".
                weightNumberPart = weightPart.Substring(0, unitMatch.Index).Trim();
            }

            // Inner spaces and tabs are removed, so "+ 12.50" also parses.
            weightNumberPart = weightNumberPart.Replace(" ", "").Replace("\t", "");

            if (string.IsNullOrEmpty(weightNumberPart))
            {
                _log?.SerialPortWarn($"重量数据为空: {line}");
                return null;
            }

            // The invariant culture means '.' is always the decimal separator; "+000012.50" parses
            // as 12.5.
            if (!double.TryParse(weightNumberPart, NumberStyles.Float, CultureInfo.InvariantCulture, out double weight))
            {
                _log?.SerialPortWarn($"重量值解析失败: {weightNumberPart}（原始: {line}）");
                return null;
            }

            return new HC_BSQ_Frame
            {
                Header1 = header1,
                Header2 = header2,
                Weight = weight,
                Unit = unit,
                RawData = line
            };
        }

        /// <summary>
        /// 从帧头生成状态
        /// </summary>
        private ScaleStatus ParseStatusFromFrame(HC_BSQ_Frame frame)
        {
            var status = new ScaleStatus();

            // Only the three known codes change the status. Any other first header leaves IsStable
            // and IsOverload as the new ScaleStatus left them.
            switch (frame.Header1)
            {
                case "ST":
                    status.IsStable = true;
                    break;
                case "US":
                    status.IsStable = false;
                    break;
                case "OV":
                    status.IsOverload = true;
                    status.IsStable = false;
                    break;
            }

            // Tare is only assumed when the frame's data type is TR, the tare reading.
            status.HasTare = frame.Header2 == "TR";
            // Anything within 0.0001 of zero counts as zero, so -0.00001 sets IsZero.
            status.IsZero = Math.Abs(frame.Weight) < 0.0001;

            return status;
        }

        /// <summary>
        /// 解析单位字符串
        /// </summary>
        private ScaleUnit ParseUnitString(string unitStr)
        {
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
