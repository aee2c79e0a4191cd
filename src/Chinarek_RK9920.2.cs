/*
 * Drives a test instrument through newline-terminated ASCII text commands on a serial stream.
 * Queries clear stale input, send one line and read one reply line. StartTestAsync reads two
 * replies in turn, first an acknowledgement and then the result line, changing the port's
 * ReadTimeout for each and restoring it afterwards. The set-and-verify methods write a value, wait
 * 100 ms, read it back and compare. Replies are parsed either into a comma-separated result of
 * seven fields or into a number with a unit, or OFF. Every method uses the one port's input buffer
 * and timeout, so a command and its reply must not overlap with another call.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RJCP.IO.Ports;
using SyneZo.Core;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;
using SyneZo.DataCollection.Enum;

namespace SyneZo.DataCollection
{
    /// <summary>
    /// Text-command driver for the instrument. The caller owns and opens the serial stream that is
    /// passed in.
    /// </summary>
    public class Chinarek_RK9920
    {
        /// <summary>
        /// Optional log; a null log disables logging.
        /// </summary>
        private readonly ISerialPortLog _log;
        /// <summary>
        /// Used for all reads and writes. ReadTimeout is changed for a while by StartTestAsync.
        /// </summary>
        private readonly SerialPortStream _serialPort;

        /// <summary>
        /// A null port throws ArgumentNullException at once, rather than failing on first use.
        /// </summary>
        public Chinarek_RK9920(SerialPortStream serialPort, ISerialPortLog log = null)
        {
            _log = log;
            _serialPort = serialPort ?? throw new ArgumentNullException(nameof(serialPort));
        }

        #region Private 辅助方法
        /// <summary>
        /// 发送指令到设备
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public async Task SendCommandAsync(string command)
        {
            // Adds the line terminator the instrument expects, unless the caller already did. A
            // null command throws here.
            if (!command.EndsWith("\n"))
            {
                command += "\n";
            }
            _log?.SerialPortInfo($"串口{_serialPort.PortName}发送: {command}");
            // Encoding.ASCII turns any non-ASCII character into '?', so commands must be plain
            // ASCII.
            byte[] bytesToSend = Encoding.ASCII.GetBytes(command);
            await _serialPort.WriteAsync(bytesToSend, 0, bytesToSend.Length);
            // Flushing pushes the bytes out before the caller goes on to read a reply.
            await _serialPort.FlushAsync();
        }

        /// <summary>
        /// 接收指令到设备
        /// </summary>
        /// <returns></returns>
        private async Task<string> ReadLineAsync()
        {
            // The blocking ReadLine runs on a thread-pool thread. It returns when a line arrives
            // or throws when ReadTimeout elapses.
            string line = await Task.Run(() => _serialPort.ReadLine());
            _log?.SerialPortInfo($"串口{_serialPort.PortName}接收: {line}");
            // Trim strips leftover whitespace, such as a carriage return, before callers compare
            // or parse the reply.
            return line?.Trim();
        }
        #endregion

        #region 基础通信方法

        /// <summary>
        /// 发送查询指令并等待回复
        /// </summary>
        /// <returns>回复字符串</returns>
        public async Task<string> QueryAsync(string command)
        {
            // 清空接收缓冲区，防止读到上次残留的脏数据
            _serialPort.DiscardInBuffer();
            // The buffer is cleared before sending, so the reply read next belongs to this
            // command.
            await SendCommandAsync(command);
            // Only one line is read, so this suits commands that answer with exactly one line.
            return await ReadLineAsync();
        }

        /// <summary>
        /// 启动测试
        /// 设置超时参数30秒
        /// </summary>
        /// <param name="timeoutMs">等待测试完成的超时时间(毫秒)</param>
        /// <returns>包含解析后的测试结果的响应</returns>
        public async Task<BaseResponse<RK9920TestResult>> StartTestAsync(int timeoutMs = 30000)
        {
            // 记录原始超时
            int originalTimeout = _serialPort.ReadTimeout;
            // Any exception, including a read timeout at either step, becomes a failed response.
            // The finally block still restores the timeout.
            try
            {
                // Leftover input is dropped so that the acknowledgement check sees only the reply
                // to this start.
                _serialPort.DiscardInBuffer();
                await SendCommandAsync("FUNC:START");
                // 步骤1：等待开始启动后的 "Testing!\n"
                _serialPort.ReadTimeout = 2000;
                string initialReply = await ReadLineAsync();
                // The check is case-sensitive: "Testing" must appear somewhere in the line, and an
                // empty reply also fails.
                if (string.IsNullOrEmpty(initialReply) || !initialReply.Contains("Testing"))
                {
                    _log?.SerialPortError($"串口{_serialPort.PortName}启动测试失败，非预期回复: {initialReply}");
                    return new BaseResponse<RK9920TestResult>(null, new Exception($"启动测试失败，非预期回复: {initialReply}"), "");
                }
                // 步骤2：等待结果返回
                _serialPort.ReadTimeout = timeoutMs;
                // The test result is expected as one line within timeoutMs, which is 30000 ms by
                // default.
                string resultStr = await ReadLineAsync();
                // The line is parsed into fields. Lines with fewer than seven fields keep only the
                // raw text.
                RK9920TestResult parsedResult = ParseResult(resultStr);
                return new BaseResponse<RK9920TestResult>(parsedResult, "测试完成");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"串口{_serialPort.PortName}启动测试发生异常: {ex.Message}");
                return new BaseResponse<RK9920TestResult>(null, ex, "测试执行期间发生异常");
            }
            finally
            {
                // Restored in every path, so later queries use the caller's timeout again.
                _serialPort.ReadTimeout = originalTimeout;
            }
        }

        /// <summary>
        /// 停止当前正在进行的测试
        /// </summary>
        public async Task StopTestAsync()
        {
            // No reply is read, so any answer the instrument sends stays in the buffer until the
            // next query clears it.
            await SendCommandAsync("FUNC:STOP");
        }

        #endregion

        #region 测试配置参数方法

        /// <summary>
        /// 设置测试模式（外部显式调用）
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public async Task SetTestModeAsync(RK9920TestMode mode)
        {
            // The mode is sent as its numeric enum value, while the parameter commands use its
            // name.
            await SendCommandAsync($"FUNC:SOUR:STEP:MODE {(int)mode}");
        }

        /// <summary>
        /// 获取当前设备测试模式
        /// </summary>
        /// <returns></returns>
        public async Task<RK9920TestMode?> GetTestModeAsync()
        {
            string resultStr = await QueryAsync("FUNC:SOUR:STEP:MODE?");
            // The reply must be an integer that is a defined mode. For example, "1x" or an unknown
            // number gives null.
            if (int.TryParse(resultStr, out int modeInt) && System.Enum.IsDefined(typeof(RK9920TestMode), modeInt))
            {
                return (RK9920TestMode)modeInt;
            }
            return null;
        }

        /// <summary>
        /// 设置测试模式并校验
        /// </summary>
        /// <param name="mode">目标模式</param>
        public async Task<BaseResponse> SetAndVerifyTestModeAsync(RK9920TestMode mode)
        {
            try
            {
                // The 100 ms pause gives the instrument time before the read-back.
                await SetTestModeAsync(mode);
                await Task.Delay(100);
                RK9920TestMode? actualMode = await GetTestModeAsync();
                // A null read-back never equals the target, so an unreadable reply counts as a
                // failed setting.
                if (actualMode == mode)
                {
                    return new BaseResponse("测试模式设置成功");
                }
                else
                {
                    return new BaseResponse(new Exception($"测试模式设置失败，预期模式: {mode}，实际读取模式: {actualMode}"), "");
                }
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"设置测试模式发生异常: {ex.Message}");
                return new BaseResponse(ex, "设置测试模式时发生异常");
            }
        }

        /// <summary>
        /// 设置特定测试模式的参数（外部显式调用）
        /// </summary>
        /// <param name="mode">当前测试模式</param>
        /// <param name="parameter">要设置的参数</param>
        /// <param name="value">设置值</param>
        public async Task SetParameterAsync(RK9920TestMode mode, RK9920TestParameter parameter, double value)
        {
            // 发送前进行防呆校验
            ValidateParameterForMode(mode, parameter);
            // Mode and parameter are sent by their enum names, and the value is always written
            // with a decimal point, whatever the current culture.
            await SendCommandAsync($"FUNC:SOUR:STEP:MODE:{mode}:{parameter} {value.ToString(CultureInfo.InvariantCulture)}");
        }

        /// <summary>
        /// 获取特定测试模式的参数设置
        /// </summary>
        /// <param name="mode">当前测试模式</param>
        /// <param name="parameter">要查询的参数</param>
        /// <returns>带单位的数值字符串或OFF</returns>
        public async Task<string> GetParameterAsync(RK9920TestMode mode, RK9920TestParameter parameter)
        {
            // A mode and parameter that do not fit throw ArgumentException before anything is
            // sent.
            ValidateParameterForMode(mode, parameter);
            return await QueryAsync($"FUNC:SOUR:STEP:MODE:{mode}:{parameter}?");
        }

        /// <summary>
        /// 模式与参数兼容性校验
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="parameter"></param>
        /// <exception cref="ArgumentException"></exception>
        private void ValidateParameterForMode(RK9920TestMode mode, RK9920TestParameter parameter)
        {
            // Modes not listed here accept every parameter. For example, IR with FREQ throws,
            // while DC with ARC passes.
            switch (mode)
            {
                case RK9920TestMode.AC:
                    if (parameter == RK9920TestParameter.RAMP || parameter == RK9920TestParameter.RANG)
                        throw new ArgumentException($"测试模式 {mode} 不支持参数 {parameter}。");
                    break;
                case RK9920TestMode.DC:
                    if (parameter == RK9920TestParameter.FREQ || parameter == RK9920TestParameter.RANG)
                        throw new ArgumentException($"测试模式 {mode} 不支持参数 {parameter}。");
                    break;
                case RK9920TestMode.IR:
                    if (parameter == RK9920TestParameter.ARC || parameter == RK9920TestParameter.FREQ || parameter == RK9920TestParameter.RAMP)
                        throw new ArgumentException($"测试模式 {mode} 不支持参数 {parameter}。");
                    break;
            }
        }

        /// <summary>
        /// 设置特定测试模式的参数并校验
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public async Task<BaseResponse> SetAndVerifyParameterAsync(RK9920TestMode mode, RK9920TestParameter parameter, double value, double tolerance = 0.001)
        {
            try
            {
                // An ArgumentException from validation goes to the first catch and is returned
                // with its own message.
                await SetParameterAsync(mode, parameter, value);
                await Task.Delay(100);
                string resultStr = await GetParameterAsync(mode, parameter);
                // Only the number is compared; the unit is ignored, so "1.5kV" reads as 1.5.
                RK9920TestValue parsedValue = ParseValueWithUnit(resultStr);
                // An OFF reply or an empty reply fails, even when the read itself worked.
                if (parsedValue != null && !parsedValue.IsOff)
                {
                    // The tolerance is absolute. With value 1.5 and read-back 1.5004 the
                    // difference is 0.0004, which is within 0.001 and passes.
                    if (Math.Abs(parsedValue.Value - value) <= tolerance)
                    {
                        return new BaseResponse("参数设置成功");
                    }
                    else
                    {
                        return new BaseResponse(new Exception($"参数设置失败，预期值: {value}，实际读取值: {parsedValue.Value}"), "");
                    }
                }
                else
                {
                    return new BaseResponse(new Exception($"参数设置失败，未能正确解析仪器的返回值: {resultStr}"), "");
                }
            }
            catch (ArgumentException argEx)
            {
                // This catch must stay before the general one, or validation errors would get the
                // generic message.
                _log?.SerialPortError($"参数校验失败: {argEx.Message}");
                return new BaseResponse(argEx, argEx.Message);
            }
            catch (Exception ex)
            {
                _log?.SerialPortError($"设置参数发生异常: {ex.Message}");
                return new BaseResponse(ex, "设置参数时发生异常");
            }
        }

        #endregion

        #region 解析辅助方法 (仅外部无法直接构造的复杂对象适合保留)

        /// <summary>
        /// 解析测试结果（复杂类型，保留在类库内）
        /// </summary>
        public RK9920TestResult ParseResult(string resultStr)
        {
            // An empty or null line gives null, not an empty result.
            if (string.IsNullOrEmpty(resultStr)) return null;
            string[] parts = resultStr.Split(',');
            RK9920TestResult result = new RK9920TestResult { RawData = resultStr };

            // Fields by position: step, mode, voltage, upper limit, lower limit, measured value,
            // status. Fields after the seventh are ignored.
            if (parts.Length >= 7)
            {
                // A step that is not a number leaves Step at its default.
                if (int.TryParse(parts[0], out int step)) result.Step = step;
                result.Mode = parts[1];
                result.Voltage = ParseValueWithUnit(parts[2]);
                result.UpLimit = ParseValueWithUnit(parts[3]);
                result.DownLimit = ParseValueWithUnit(parts[4]);
                result.ResultValue = ParseValueWithUnit(parts[5]);
                result.Status = parts[6];
                // The status must be exactly PASS in any letter case. Any other text means not
                // passed.
                result.IsPass = parts[6].Equals("PASS", StringComparison.OrdinalIgnoreCase);
            }
            return result;
        }

        /// <summary>
        /// 解析带单位或OFF的字符串
        /// </summary>
        private RK9920TestValue ParseValueWithUnit(string input)
        {
            // An empty or whitespace field gives null, which the callers read as unparsed.
            if (string.IsNullOrWhiteSpace(input)) return null;
            RK9920TestValue result = new RK9920TestValue { RawString = input };
            // OFF in any letter case sets IsOff and leaves Value and Unit unset.
            if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase))
            {
                result.IsOff = true;
                return result;
            }
            // Optional sign, digits with an optional decimal point, and then the rest as the unit.
            // For example, "-.5mA" gives -0.5 and "mA". Text with no leading number does not match
            // and keeps only RawString.
            Match match = Regex.Match(input, @"^([-+]?\d*\.?\d+)(.*)$");
            if (match.Success)
            {
                // The number is read with a decimal point, whatever the culture. If it fails, Value
                // keeps its default while Unit is still set.
                if (double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                {
                    result.Value = val;
                }
                // The unit is trimmed, so "1.2 kV" gives the unit "kV".
                result.Unit = match.Groups[2].Value.Trim();
            }
            return result;
        }
        #endregion
    }
}
