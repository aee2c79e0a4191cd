using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using ModbusLink.SerialPort;
using RJCP.IO.Ports;

namespace SyneZo.DataCollection.Tests
{
    /// <summary>
    /// socat 建立的一对伪终端：一端由进程内的设备替身应答，另一端以 SerialPortStream 交给驱动
    /// </summary>
    public sealed class PortPair : IDisposable
    {
        /// <summary>
        /// Together with the process ID, this counter keeps link names unique across pairs and
        /// across concurrent test processes.
        /// </summary>
        private static int _next;
        private readonly Process _socat;
        private readonly SerialPort _devicePort;

        /// <param name="device">设备替身的 Serve 方法；为 null 时没有设备应答</param>
        public PortPair(Action<SerialPort> device, int readTimeout = 1000)
        {
            string name = $"/tmp/tty{Environment.ProcessId}_{Interlocked.Increment(ref _next)}";
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={name}Dev pty,raw,echo=0,link={name}App");
            // Polls up to 100 × 50 ms, about five seconds, for socat to create both links. The
            // loop gives up silently, and the opens below run regardless.
            for (int i = 0; i < 100 && !(File.Exists(name + "Dev") && File.Exists(name + "App")); i++)
            {
                Thread.Sleep(50);
            }

            AppPort = new SerialPortStream(name + "App", 9600) { ReadTimeout = readTimeout };
            AppPort.Open();
            Master = new ModbusRtuMaster(AppPort);
            if (device != null)
            {
                _devicePort = new SerialPort(name + "Dev", 9600);
                _devicePort.Open();
                // The thread is a background thread, so a serve loop still blocked in a read
                // cannot keep the test process alive.
                new Thread(() => device(_devicePort)) { IsBackground = true }.Start();
            }
        }

        public SerialPortStream AppPort { get; }

        public ModbusRtuMaster Master { get; }

        public void Dispose()
        {
            AppPort.Dispose();
            _devicePort?.Close();
            _socat.Kill();
            // Blocks until socat has exited, so no socat process outlives the test.
            _socat.WaitForExit();
        }
    }
}
