// 本文件是外部库 RJCP.IO.Ports（SerialPortStream）在本仓库中的替代品：
// 只含本库调用的成员，收发交给 System.IO.Ports.SerialPort 完成。
using System;
using System.IO;
using System.IO.Ports;

namespace RJCP.IO.Ports
{
    /// <summary>
    /// 串口流：读写都经由底层串口，ReadTimeout 限定每次读取
    /// </summary>
    public class SerialPortStream : Stream
    {
        private readonly SerialPort _port;

        public SerialPortStream(string portName, int baudRate)
        {
            _port = new SerialPort(portName, baudRate);
        }

        public string PortName => _port.PortName;

        public override int ReadTimeout
        {
            get => _port.ReadTimeout;
            set => _port.ReadTimeout = value;
        }

        public override bool CanTimeout => true;
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public void Open() => _port.Open();

        public string ReadLine() => _port.ReadLine();

        public void DiscardInBuffer() => _port.DiscardInBuffer();

        public override int Read(byte[] buffer, int offset, int count) => _port.Read(buffer, offset, count);

        public override void Write(byte[] buffer, int offset, int count) => _port.Write(buffer, offset, count);

        public override void Flush() => _port.BaseStream.Flush();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _port.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
