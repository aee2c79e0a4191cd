// 设备替身（不是真实设备）：HC-BSQ 电子秤的串口行协议（CRLF）。
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;

namespace Devices
{
    /// <summary>
    /// RN/RG/RT（可带 @NN 地址前缀）各回一帧 ST,NT,+0012.50kg；SZ 置零，ST 去皮，SU 切换单位；
    /// 连续模式下每 200 ms 主动发送一帧净重
    /// </summary>
    public class HcBsqScale
    {
        private static readonly (string Name, double PerKg)[] Units = { ("kg", 1), ("lb", 2.20462), ("g", 1000), ("oz", 35.274) };
        private readonly bool _continuous;
        private int _unit;

        /// <summary>
        /// 毛重（kg）
        /// </summary>
        public double Gross { get; private set; }

        /// <summary>
        /// 皮重（kg）
        /// </summary>
        public double Tare { get; private set; }

        public HcBsqScale(double gross, double tare, bool continuous = false)
        {
            Gross = gross;
            Tare = tare;
            _continuous = continuous;
        }

        /// <summary>
        /// 逐行应答，直到串口被关闭
        /// </summary>
        public void Serve(SerialPort port)
        {
            port.NewLine = "\r\n";
            if (_continuous)
            {
                new Thread(() =>
                {
                    while (port.IsOpen)
                    {
                        Send(port, Frame("NT", Gross - Tare));
                        Thread.Sleep(200);
                    }
                }) { IsBackground = true }.Start();
            }
            try
            {
                while (true)
                {
                    string reply = Answer(port.ReadLine().Trim());
                    if (reply != null)
                    {
                        Send(port, reply);
                    }
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException || !port.IsOpen)
            {
            }
        }

        private static void Send(SerialPort port, string line)
        {
            try
            {
                lock (port)
                {
                    port.WriteLine(line);
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException || !port.IsOpen)
            {
            }
        }

        private string Answer(string command)
        {
            string prefix = command.StartsWith("@") && command.Length > 3 ? command[..3] : "";
            switch (command[prefix.Length..])
            {
                case "RN": return prefix + Frame("NT", Gross - Tare);
                case "RG": return prefix + Frame("GS", Gross);
                case "RT": return prefix + Frame("TR", Tare);
                case "SZ": Gross = 0; Tare = 0; break;
                case "ST": Tare = Gross; break;
                case "SU": _unit = (_unit + 1) % Units.Length; break;
            }
            return null;
        }

        private string Frame(string header, double kg)
        {
            double weight = kg * Units[_unit].PerKg;
            return $"ST,{header},{(weight < 0 ? '-' : '+')}{Math.Abs(weight).ToString("0000.00", CultureInfo.InvariantCulture)}{Units[_unit].Name}";
        }
    }
}
