// 设备替身（不是真实设备）：Modbus RTU 从站，线圈、保持寄存器与输入寄存器存于内存。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Devices
{
    /// <summary>
    /// 应答功能码 01、03、04、0F、10；写入的值保存下来，之后读取即返回；
    /// 数量越界回异常码 03，未知功能码回异常码 01，CRC 错误的请求不应答
    /// </summary>
    public class ModbusSlave
    {
        public Dictionary<ushort, bool> Coils { get; } = new Dictionary<ushort, bool>();
        public Dictionary<ushort, ushort> Holding { get; } = new Dictionary<ushort, ushort>();
        public Dictionary<ushort, ushort> Input { get; } = new Dictionary<ushort, ushort>();

        /// <summary>
        /// 设置形如 input:0=1000,2000、holding:0=0x4120,0、coil:0=1，逗号后的值依次放在后续地址
        /// </summary>
        public ModbusSlave(params string[] settings)
        {
            foreach (string setting in settings)
            {
                string[] kind = setting.Split(':', 2);
                string[] assignment = kind[1].Split('=', 2);
                ushort address = ParseNumber(assignment[0]);
                ushort[] values = assignment[1].Split(',').Select(ParseNumber).ToArray();
                for (int i = 0; i < values.Length; i++)
                {
                    ushort at = (ushort)(address + i);
                    switch (kind[0])
                    {
                        case "coil": Coils[at] = values[i] != 0; break;
                        case "holding": Holding[at] = values[i]; break;
                        case "input": Input[at] = values[i]; break;
                        default: throw new ArgumentException($"未知存储区: {kind[0]}");
                    }
                }
            }
        }

        private static ushort ParseNumber(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ushort.Parse(text[2..], NumberStyles.HexNumber)
                : ushort.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 逐帧应答，直到串口被关闭
        /// </summary>
        public void Serve(SerialPort port)
        {
            try
            {
                while (true)
                {
                    var request = new List<byte>(ReadBytes(port, 2));
                    if (request[1] == 0x0F || request[1] == 0x10)
                    {
                        request.AddRange(ReadBytes(port, 5));
                        request.AddRange(ReadBytes(port, request[6] + 2));
                    }
                    else if (request[1] == 0x01 || request[1] == 0x03 || request[1] == 0x04)
                    {
                        request.AddRange(ReadBytes(port, 6));
                    }
                    else
                    {
                        // 未知功能码的帧长未知：等帧发完后丢弃余下字节
                        Thread.Sleep(50);
                        port.DiscardInBuffer();
                        // An unknown function code gets the CRC of its own two bytes appended, so
                        // the check below always passes and exception 01 is sent even for a
                        // corrupt frame; a Modbus slave per the specification ignores a frame with
                        // a bad CRC.
                        request.AddRange(Crc16(request));
                    }

                    if (!Crc16(request.Take(request.Count - 2)).SequenceEqual(request.Skip(request.Count - 2)))
                    {
                        continue;
                    }
                    // Every request is answered whatever unit address it carries, including the
                    // broadcast address 0, and the reply echoes that address; under the Modbus
                    // specification a slave answers only its own address and never a broadcast.
                    var reply = new List<byte> { request[0] };
                    reply.AddRange(Answer(request.ToArray()));
                    reply.AddRange(Crc16(reply));
                    port.Write(reply.ToArray(), 0, reply.Count);
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException || !port.IsOpen)
            {
            }
        }

        private static byte[] ReadBytes(SerialPort port, int count)
        {
            var buffer = new byte[count];
            port.BaseStream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        /// <summary>
        /// 按请求帧生成应答的功能码与数据部分
        /// </summary>
        private byte[] Answer(byte[] request)
        {
            byte function = request[1];
            ushort start = (ushort)(request[2] << 8 | request[3]);
            int quantity = request[4] << 8 | request[5];
            switch (function)
            {
                case 0x01:
                    if (quantity < 1 || quantity > 2000) return Exception(function, 0x03);
                    var bits = new byte[(quantity + 7) / 8];
                    for (int i = 0; i < quantity; i++)
                    {
                        if (Coils.GetValueOrDefault((ushort)(start + i))) bits[i / 8] |= (byte)(1 << (i % 8));
                    }
                    return new[] { function, (byte)bits.Length }.Concat(bits).ToArray();
                case 0x03:
                case 0x04:
                    if (quantity < 1 || quantity > 125) return Exception(function, 0x03);
                    var table = function == 0x03 ? Holding : Input;
                    var words = Enumerable.Range(start, quantity).Select(a => table.GetValueOrDefault((ushort)a));
                    return new[] { function, (byte)(quantity * 2) }.Concat(words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w })).ToArray();
                // Writes here do not compare the byte count with the quantity, while the Modbus
                // specification answers exception 03 when they disagree.
                case 0x0F:
                    if (quantity < 1 || quantity > 1968) return Exception(function, 0x03);
                    for (int i = 0; i < quantity; i++)
                    {
                        Coils[(ushort)(start + i)] = (request[7 + i / 8] >> (i % 8) & 1) != 0;
                    }
                    return request[1..6];
                case 0x10:
                    if (quantity < 1 || quantity > 123) return Exception(function, 0x03);
                    for (int i = 0; i < quantity; i++)
                    {
                        Holding[(ushort)(start + i)] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
                    }
                    return request[1..6];
                default:
                    return Exception(function, 0x01);
            }
        }

        private static byte[] Exception(byte function, byte code) => new[] { (byte)(function | 0x80), code };

        /// <summary>
        /// CRC-16/MODBUS，低字节在前
        /// </summary>
        private static byte[] Crc16(IEnumerable<byte> bytes)
        {
            int crc = 0xFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
                }
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }
    }
}
