// 本文件是外部库 ModbusLink（ModbusLink.SerialPort 命名空间）在本仓库中的替代品：
// 在一个流（通常为 SerialPortStream）上实现 Modbus RTU 功能码 01、03、04、0F、10。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ModbusLink.Core;

namespace ModbusLink.SerialPort
{
    /// <summary>
    /// Modbus RTU 主站：一次一帧，应答校验地址、功能码与 CRC-16/MODBUS
    /// </summary>
    public class ModbusRtuMaster : IModbusRtuMaster
    {
        private readonly Stream _stream;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public ModbusRtuMaster(Stream stream)
        {
            _stream = stream;
        }

        public Task<ModbusResponse<bool>> ReadCoils(ModbusRequest<bool> request)
        {
            return Exchange(request, 0x01, Pdu(request.StartAddress, request.Count),
                data => Enumerable.Range(0, request.Count).Select(i => (data[i / 8] >> (i % 8) & 1) != 0).ToArray());
        }

        public Task<ModbusResponse<bool>> WriteCoils(ModbusRequest<bool> request)
        {
            var packed = new byte[(request.Count + 7) / 8];
            for (int i = 0; i < request.Count; i++)
            {
                if (request.Data[i])
                {
                    packed[i / 8] |= (byte)(1 << (i % 8));
                }
            }
            return Exchange(request, 0x0F, Pdu(request.StartAddress, request.Count, packed), _ => request.Data);
        }

        public Task<ModbusResponse<T>> ReadHoldingRegisters<T>(ModbusRequest<T> request) where T : unmanaged
        {
            return Exchange(request, 0x03, Pdu(request.StartAddress, request.Count * Unsafe.SizeOf<T>() / 2), FromBigEndian<T>);
        }

        public Task<ModbusResponse<T>> ReadInputRegisters<T>(ModbusRequest<T> request) where T : unmanaged
        {
            return Exchange(request, 0x04, Pdu(request.StartAddress, request.Count * Unsafe.SizeOf<T>() / 2), FromBigEndian<T>);
        }

        public Task<ModbusResponse<T>> WriteHoldingRegisters<T>(ModbusRequest<T> request) where T : unmanaged
        {
            var bytes = new List<byte>();
            foreach (var value in request.Data)
            {
                var raw = new byte[Unsafe.SizeOf<T>()];
                MemoryMarshal.Write(raw, in value);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(raw);
                }
                bytes.AddRange(raw);
            }
            return Exchange(request, 0x10, Pdu(request.StartAddress, bytes.Count / 2, bytes.ToArray()), _ => request.Data);
        }

        /// <summary>
        /// 起始地址、数量，写入时再加字节数与数据
        /// </summary>
        private static byte[] Pdu(ushort start, int quantity, byte[] values = null)
        {
            var pdu = new List<byte> { (byte)(start >> 8), (byte)start, (byte)(quantity >> 8), (byte)quantity };
            if (values != null)
            {
                pdu.Add((byte)values.Length);
                pdu.AddRange(values);
            }
            return pdu.ToArray();
        }

        /// <summary>
        /// 按大端顺序把数据字节拆成 T 值，32 位值高字在前
        /// </summary>
        private static T[] FromBigEndian<T>(byte[] data) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            var values = new T[data.Length / size];
            for (int i = 0; i < values.Length; i++)
            {
                var raw = data.Skip(i * size).Take(size).ToArray();
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(raw);
                }
                values[i] = MemoryMarshal.Read<T>(raw);
            }
            return values;
        }

        private async Task<ModbusResponse<T>> Exchange<T>(ModbusRequest<T> request, byte function, byte[] pdu, Func<byte[], T[]> decode)
        {
            await _lock.WaitAsync();
            try
            {
                var frame = new List<byte> { request.DeviceAddress, function };
                frame.AddRange(pdu);
                ushort crc = Crc16(frame);
                frame.Add((byte)crc);
                frame.Add((byte)(crc >> 8));

                await _stream.WriteAsync(frame.ToArray(), 0, frame.Count);
                await _stream.FlushAsync();
                byte[] data = await Task.Run(() => ReadReply(request.DeviceAddress, function));
                return new ModbusResponse<T>(decode(data));
            }
            catch (Exception ex)
            {
                return new ModbusResponse<T>(ex);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// 读取一帧应答，返回读取类应答的数据字节（写入类应答返回空）
        /// </summary>
        private byte[] ReadReply(byte address, byte function)
        {
            var reply = new List<byte>(ReadBytes(2));
            bool isException = (reply[1] & 0x80) != 0;
            if (isException)
            {
                reply.AddRange(ReadBytes(1));
            }
            else if (function == 0x0F || function == 0x10)
            {
                reply.AddRange(ReadBytes(4));
            }
            else
            {
                reply.AddRange(ReadBytes(1));
                reply.AddRange(ReadBytes(reply[2]));
            }

            byte[] crc = ReadBytes(2);
            ushort expected = Crc16(reply);
            if (crc[0] != (byte)expected || crc[1] != (byte)(expected >> 8))
            {
                throw new InvalidDataException("应答 CRC 校验失败");
            }
            if (reply[0] != address || (reply[1] & 0x7F) != function)
            {
                throw new InvalidDataException($"应答地址或功能码不符：{reply[0]:X2} {reply[1]:X2}");
            }
            if (isException)
            {
                throw new InvalidOperationException($"从站返回异常码 {reply[2]:X2}");
            }
            return function == 0x0F || function == 0x10 ? Array.Empty<byte>() : reply.Skip(3).ToArray();
        }

        private byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];
            _stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        /// <summary>
        /// CRC-16/MODBUS：初值 0xFFFF，多项式 0xA001（反序）
        /// </summary>
        private static ushort Crc16(IEnumerable<byte> bytes)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
