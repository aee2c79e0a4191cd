// 示例：通过 Modbus RTU 读取 QS-ST-08 电子秤的重量、状态、单位与累计
// 用法: dotnet run --project example -- PORT [设备地址]
using System;
using ModbusLink.SerialPort;
using RJCP.IO.Ports;
using SyneZo.Core.Models;
using SyneZo.DataCollection;

// Exit codes are 2 when the port argument is missing, 1 when the port cannot be opened or any read
// fails, and 0 once every value is printed.
if (args.Length < 1)
{
    Console.Error.WriteLine("用法: dotnet run --project example -- PORT [设备地址]");
    return 2;
}

byte address = args.Length > 1 ? byte.Parse(args[1]) : (byte)1;
using var port = new SerialPortStream(args[0], 9600) { ReadTimeout = 1000 };
try
{
    port.Open();
}
catch (Exception ex)
{
    Console.Error.WriteLine($"打开串口 {args[0]} 失败: {ex.Message}");
    return 1;
}

IElectronicScale scale = new QS_ST_08(new ModbusRtuMaster(port));

// The five reads run one after another on the same master, and the first that fails ends the run
// through Fail, so later values are never read.
var net = await scale.ReadWeightAsync(address, ScaleWeightType.Net);
if (!net.IsSuccess) return Fail(net);
var gross = await scale.ReadWeightAsync(address, ScaleWeightType.Gross);
if (!gross.IsSuccess) return Fail(gross);
var status = await scale.ReadStatusAsync(address);
if (!status.IsSuccess) return Fail(status);
var unit = await scale.ReadUnitAsync(address);
if (!unit.IsSuccess) return Fail(unit);
var totals = await scale.ReadAccumulateAsync(address);
if (!totals.IsSuccess) return Fail(totals);

Console.WriteLine($"净重: {net.Data} {unit.Data}");
Console.WriteLine($"毛重: {gross.Data} {unit.Data}");
Console.WriteLine($"状态: 零位={status.Data.IsZero} 稳定={status.Data.IsStable} 有皮重={status.Data.HasTare} 过载={status.Data.IsOverload}");
Console.WriteLine($"单位: {unit.Data}");
Console.WriteLine($"累计: {totals.Data.AccumulateCount} 次，净重 {totals.Data.AccumulateNetWeight}");
return 0;

static int Fail(BaseResponse response)
{
    Console.Error.WriteLine($"读取失败: {response.Message}");
    return 1;
}
