// 设备替身（不是真实设备）：RK9920 耐压/泄漏测试仪的行协议。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace Devices
{
    /// <summary>
    /// 保存模式与各模式参数（设为 0 即关闭，查询回 OFF）；FUNC:START 先回 Testing，再回由设定与测量值生成的结果行
    /// </summary>
    public class Rk9920Tester
    {
        private const string ModeCommand = "FUNC:SOUR:STEP:MODE";
        private static readonly string[] ModeNames = { "", "AC", "DC", "IR" };
        private readonly string _measured;

        public int Mode { get; private set; } = 1;

        /// <summary>
        /// 参数设定，键如 AC:VOLT，值为收到的文本
        /// </summary>
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();

        /// <param name="measured">测试时的测量值（AC/DC 为 mA，IR 为 MOhm）</param>
        public Rk9920Tester(string measured)
        {
            _measured = measured;
        }

        /// <summary>
        /// 逐行应答，直到串口被关闭
        /// </summary>
        public void Serve(SerialPort port)
        {
            try
            {
                while (true)
                {
                    foreach (string line in Answer(port.ReadLine().Trim()))
                    {
                        port.WriteLine(line);
                    }
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException || !port.IsOpen)
            {
            }
        }

        private IEnumerable<string> Answer(string command)
        {
            if (command == "FUNC:START")
            {
                return new[] { "Testing", ResultLine() };
            }
            if (command == ModeCommand + "?")
            {
                return new[] { Mode.ToString(CultureInfo.InvariantCulture) };
            }
            if (command.StartsWith(ModeCommand + " "))
            {
                Mode = int.Parse(command[(ModeCommand.Length + 1)..], CultureInfo.InvariantCulture);
            }
            else if (command.StartsWith(ModeCommand + ":"))
            {
                string parameter = command[(ModeCommand.Length + 1)..];
                if (parameter.EndsWith("?"))
                {
                    return new[] { Settings.GetValueOrDefault(parameter[..^1], "OFF") };
                }
                // 设为 0 即关闭该参数，之后查询回 OFF
                string[] parts = parameter.Split(' ', 2);
                if (double.Parse(parts[1], CultureInfo.InvariantCulture) == 0)
                {
                    Settings.Remove(parts[0]);
                }
                else
                {
                    Settings[parts[0]] = parts[1];
                }
            }
            // FUNC:STOP 与设定命令不回复
            return Array.Empty<string>();
        }

        /// <summary>
        /// 步骤,模式,电压,上限,下限,测量值,PASS|FAIL；未设定的上下限为 OFF，不参与判定
        /// </summary>
        private string ResultLine()
        {
            string mode = ModeNames[Mode];
            string unit = mode == "IR" ? "MOhm" : "mA";
            string up = Settings.GetValueOrDefault(mode + ":UPLM");
            string down = Settings.GetValueOrDefault(mode + ":DNLM");
            double measured = double.Parse(_measured, CultureInfo.InvariantCulture);
            bool pass = (up == null || measured <= double.Parse(up, CultureInfo.InvariantCulture))
                && (down == null || measured >= double.Parse(down, CultureInfo.InvariantCulture));
            string volt = Settings.GetValueOrDefault(mode + ":VOLT");
            return $"1,{mode},{Show(volt, "kV")},{Show(up, unit)},{Show(down, unit)},{_measured}{unit},{(pass ? "PASS" : "FAIL")}";
        }

        private static string Show(string value, string unit) => value == null ? "OFF" : value + unit;
    }
}
