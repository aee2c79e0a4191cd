/*
 * Controls an RK9920 safety tester over an already opened serial stream using ASCII text commands,
 * one line sent and, for queries, one line read back. Every command passes through
 * SendCommandAsync. QueryAsync clears pending input, sends, then reads a single trimmed reply
 * line, so replies pair with commands only while calls are not interleaved. StartTestAsync waits
 * first for a short acknowledgment and then for a comma-separated result line, which ParseResult
 * turns into an RK9920TestResult. The SetAndVerify methods write a setting, wait 100 ms, read it
 * back and compare, and they report the outcome as a BaseResponse instead of throwing.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RJCP.IO.Ports;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.DataCollection
{
    /// <summary>
    /// RK9920 安规测试仪设备类
    /// 采用基于串口的请求/回复模式，指令与回复按顺序同步
    /// </summary>
    public class Chinarek_RK9920
    {
        #region 字段

        private readonly ISerialPortLog _log;
        /// <summary>
        /// The stream must already be open; this class never opens or closes it and changes its
        /// ReadTimeout only for the duration of StartTestAsync.
        /// </summary>
        private readonly SerialPortStream _serialPort;

        #endregion

        #region 构造函数

        /// <summary>
        /// 初始化 Chinarek_RK9920 设备实例
        /// </summary>
        /// <param name="serialPort">配置好并已打开的 SerialPortStream 实例</param>
        /// <param name="log">日志记录器（可选）</param>
        public Chinarek_RK9920(SerialPortStream serialPort, ISerialPortLog log = null)
        {
            _log = log;
            // A null stream is rejected here, so every method can use _serialPort without
            // checking.
            _serialPort = serialPort ?? throw new ArgumentNullException(nameof(serialPort));
        }

        #endregion

        #region 核心方法

        /// <summary>
        /// 发送指令
        /// </summary>
        public async Task SendCommandAsync(string command)
        {
            // Each command must end in a line feed; one is appended only when missing, so a
            // command that already ends in "\n" is sent unchanged.
            if (!command.EndsWith("\n"))
            {
                command += "\n";
            }

            _log?.SerialPortInfo("串口" + _serialPort.PortName + "发送: " + command);

            // ASCII encoding replaces any non-ASCII character with '?', so command text has to
            // stay ASCII.
            byte[] buffer = Encoding.ASCII.GetBytes(command);
            await _serialPort.WriteAsync(buffer, 0, buffer.Length);
            // Flushing pushes the command out before any reply is awaited.
            await _serialPort.FlushAsync();
        }

        /// <summary>
        /// 异步读取一行数据（兼容 .NET Framework 4.7.2）
        /// </summary>
        private async Task<string> ReadLineAsync()
        {
            // 使用 Task.Run 包装同步阻塞读取，避免阻塞调用线程
            string response = await Task.Run(() => _serialPort.ReadLine());

            // The reply is logged before trimming, so the log shows it as received.
            _log?.SerialPortInfo("串口" + _serialPort.PortName + "接收: " + response);
            // Trim removes surrounding whitespace such as a leftover carriage return, so callers
            // can parse or compare the reply directly.
            return response?.Trim();
        }

        /// <summary>
        /// 发送指令并等待读取直接回复（异步）
        /// </summary>
        public async Task<string> QueryAsync(string command)
        {
            // Stale bytes are discarded before sending, so the line read next belongs to this
            // command and not to earlier output from the instrument.
            _serialPort.DiscardInBuffer();
            await SendCommandAsync(command);
            return await ReadLineAsync();
        }

        /// <summary>
        /// 启动测试并异步等待结果返回
        /// </summary>
        public async Task<BaseResponse<RK9920TestResult>> StartTestAsync(int timeoutMs = 30000)
        {
            // Saved so the finally block can restore it whether the test succeeds, fails or
            // throws.
            int originalTimeout = _serialPort.ReadTimeout;
            try
            {
                _serialPort.DiscardInBuffer();
                // The input buffer was just cleared, so the next line read is the instrument's
                // answer to this start command.
                await SendCommandAsync("FUNC:START");

                // 读取启动回复，预期包含 "Testing"
                _serialPort.ReadTimeout = 2000;
                // The acknowledgment is read under the 2-second timeout set just above.
                string response = await ReadLineAsync();

                // Case-sensitive check; the reply only needs to contain "Testing" somewhere in the
                // line.
                if (string.IsNullOrEmpty(response) || !response.Contains("Testing"))
                {
                    _log?.SerialPortError("串口" + _serialPort.PortName + "启动测试失败，非预期回复: " + response);
                    return new BaseResponse<RK9920TestResult>(null, new Exception("启动测试失败，非预期回复: " + response), "");
                }

                // 测试已启动，按总超时时间等待测试结果
                _serialPort.ReadTimeout = timeoutMs;
                // Example with the default 30000: the acknowledgment must arrive within 2 s and
                // the result line within 30 s after that.
                string result = await ReadLineAsync();

                // An empty result line yields null data; a line with fewer than seven fields
                // yields a result that holds only RawData.
                return new BaseResponse<RK9920TestResult>(ParseResult(result), "测试完成");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("串口" + _serialPort.PortName + "启动测试发生异常: " + ex.Message);
                return new BaseResponse<RK9920TestResult>(null, ex, "测试执行期间发生异常");
            }
            finally
            {
                // Restores the caller's timeout so later QueryAsync calls keep their usual read
                // limit.
                _serialPort.ReadTimeout = originalTimeout;
            }
        }

        /// <summary>
        /// 中断测试（对应 FUNC:STOP）
        /// </summary>
        public async Task StopTestAsync()
        {
            await SendCommandAsync("FUNC:STOP");
        }

        /// <summary>
        /// 设置测试模式（对应 FUNC:SOUR:STEP:MODE）
        /// </summary>
        public async Task SetTestModeAsync(RK9920TestMode mode)
        {
            // The mode is sent as its integer value here, whereas SetParameterAsync puts the
            // mode's name into the command.
            await SendCommandAsync($"FUNC:SOUR:STEP:MODE {(int)mode}");
        }

        /// <summary>
        /// 查询当前测试模式（查询 FUNC:SOUR:STEP:MODE?）
        /// </summary>
        public async Task<RK9920TestMode?> GetTestModeAsync()
        {
            string response = await QueryAsync("FUNC:SOUR:STEP:MODE?");
            // Returns null when the reply is not an integer or is an integer that no
            // RK9920TestMode member defines.
            if (int.TryParse(response, out int modeInt) && System.Enum.IsDefined(typeof(RK9920TestMode), modeInt))
            {
                return (RK9920TestMode)modeInt;
            }
            return null;
        }

        /// <summary>
        /// 设置测试模式并自动回读验证
        /// </summary>
        /// <param name="mode">待设置的测试模式</param>
        public async Task<BaseResponse> SetAndVerifyTestModeAsync(RK9920TestMode mode)
        {
            try
            {
                await SetTestModeAsync(mode);

                // 延迟 100 毫秒后查询
                await Task.Delay(100);

                RK9920TestMode? actualMode = await GetTestModeAsync();

                // A null readback compares unequal to mode, so an unparsable reply is reported as
                // a failed setting.
                if (actualMode == mode)
                {
                    return new BaseResponse("测试模式设置成功");
                }
                return new BaseResponse(new Exception($"测试模式设置失败，预期模式: {mode}，实际读取模式: {actualMode}"), "");
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("设置测试模式发生异常: " + ex.Message);
                return new BaseResponse(ex, "设置测试模式时发生异常");
            }
        }

        /// <summary>
        /// 设置测试参数（严格校验参数与模式的兼容性）
        /// </summary>
        public async Task SetParameterAsync(RK9920TestMode mode, RK9920TestParameter parameter, double value)
        {
            // Throws ArgumentException for an unsupported mode/parameter pair before anything is
            // sent.
            ValidateParameterForMode(mode, parameter);
            // Mode and parameter appear by enum member name, so those names must match the command
            // keywords. The value is always written with a decimal point, whatever the culture.
            await SendCommandAsync($"FUNC:SOUR:STEP:MODE:{mode}:{parameter} {value.ToString(CultureInfo.InvariantCulture)}");
        }

        /// <summary>
        /// 查询测试参数
        /// </summary>
        public async Task<string> GetParameterAsync(RK9920TestMode mode, RK9920TestParameter parameter)
        {
            // Validated like the setter, so an invalid pair throws before the query is sent.
            ValidateParameterForMode(mode, parameter);
            return await QueryAsync($"FUNC:SOUR:STEP:MODE:{mode}:{parameter}?");
        }

        /// <summary>
        /// 校验指定测试模式下是否支持该参数
        /// </summary>
        private void ValidateParameterForMode(RK9920TestMode mode, RK9920TestParameter parameter)
        {
            // Modes not listed here accept every parameter.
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
        /// 设置测试参数并自动回读验证
        /// </summary>
        /// <param name="mode">测试模式</param>
        /// <param name="parameter">待设置的参数</param>
        /// <param name="value">预期设置值</param>
        /// <param name="tolerance">允许的浮点数比对容差（默认 0.001）</param>
        public async Task<BaseResponse> SetAndVerifyParameterAsync(RK9920TestMode mode, RK9920TestParameter parameter, double value, double tolerance = 0.001)
        {
            try
            {
                // 1. 下发参数
                await SetParameterAsync(mode, parameter, value);

                // 2. 延迟 100 毫秒后查询
                await Task.Delay(100);

                // 3. 回读实际值
                string response = await GetParameterAsync(mode, parameter);
                // Null when the reply is blank; IsOff when the reply is "OFF"; otherwise the
                // leading number and its unit.
                RK9920TestValue parsedValue = ParseValueWithUnit(response);

                // 4. 容差比对
                if (parsedValue != null && !parsedValue.IsOff)
                {
                    // Only the numbers are compared and units are not converted. Example: setting
                    // 1500 and reading "1500V" differs by 0 and passes, but a reply of "1.5kV"
                    // would compare 1.5 with 1500 and fail.
                    if (Math.Abs(parsedValue.Value - value) <= tolerance)
                    {
                        return new BaseResponse("参数设置成功");
                    }
                    return new BaseResponse(new Exception($"参数设置失败，预期值: {value}，实际读取值: {parsedValue.Value}"), "");
                }
                // Reached when the reply was blank or "OFF", neither of which carries a number to
                // compare.
                return new BaseResponse(new Exception($"参数设置失败，未能正确解析仪器的返回值: {response}"), "");
            }
            catch (ArgumentException argEx)
            {
                // Caught before the general handler so a mode/parameter mismatch is reported with
                // its own message.
                _log?.SerialPortError("参数校验失败: " + argEx.Message);
                return new BaseResponse(argEx, argEx.Message);
            }
            catch (Exception ex)
            {
                _log?.SerialPortError("设置参数发生异常: " + ex.Message);
                return new BaseResponse(ex, "设置参数时发生异常");
            }
        }

        #endregion

        #region 解析辅助

        /// <summary>
        /// 解析以逗号分隔的测试结果行（步骤,模式,电压,上限,下限,结果值,状态）
        /// </summary>
        public RK9920TestResult ParseResult(string resultStr)
        {
            if (string.IsNullOrEmpty(resultStr))
            {
                return null;
            }

            // 使用标准分隔符切分
            string[] parts = resultStr.Split(',');
            // RawData is kept even when the fields cannot be parsed.
            RK9920TestResult result = new RK9920TestResult { RawData = resultStr };

            // Example: "1,AC,1500V,5.000mA,0.100mA,1.234mA,PASS" fills every field; fields after
            // the seventh are ignored.
            if (parts.Length >= 7)
            {
                // Step stays 0 when the first field is not an integer.
                if (int.TryParse(parts[0], out int stepIndex))
                {
                    result.Step = stepIndex;
                }
                result.Mode = parts[1];
                result.Voltage = ParseValueWithUnit(parts[2]);
                result.UpLimit = ParseValueWithUnit(parts[3]);
                result.DownLimit = ParseValueWithUnit(parts[4]);
                result.ResultValue = ParseValueWithUnit(parts[5]);
                result.Status = parts[6];
                // The pass test ignores case, while Status keeps the text exactly as received.
                result.IsPass = parts[6].Equals("PASS", StringComparison.OrdinalIgnoreCase);
            }
            return result;
        }

        /// <summary>
        /// 解析带有数字和单位或 OFF 状态的字符串（例如："1500V", "OFF"）
        /// </summary>
        private RK9920TestValue ParseValueWithUnit(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }

            RK9920TestValue result = new RK9920TestValue { RawString = input };

            // An "OFF" value keeps Value at 0 and Unit null; callers check IsOff before reading
            // Value.
            if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase))
            {
                result.IsOff = true;
                return result;
            }

            // Leading signed decimal, then everything else as the unit. Example: "1500V" gives
            // 1500 and "V", "0.5mA" gives 0.5 and "mA", and ".5" gives 0.5 with an empty unit.
            Match match = Regex.Match(input, @"^([-+]?\d*\.?\d+)(.*)$");
            // Input that does not start with a number leaves Value at 0 and Unit null, with only
            // RawString holding the text.
            if (match.Success)
            {
                // Invariant culture keeps "." as the decimal separator regardless of the machine's
                // locale.
                if (double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double numVal))
                {
                    result.Value = numVal;
                }
                result.Unit = match.Groups[2].Value.Trim();
            }
            return result;
        }

        #endregion
    }
}
