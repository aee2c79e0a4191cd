// 设备替身程序（不是真实设备）：dotnet run --project stubs/Devices -- KIND PORT [values]
//   modbus PORT [coil:A=v,... holding:A=v,... input:A=v,...]
//   rk9920 PORT MEASURED
//   hcbsq  PORT GROSS TARE [continuous]
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using Devices;

if (args.Length < 2)
{
    Console.Error.WriteLine("用法: KIND PORT [values]，KIND 为 modbus、rk9920 或 hcbsq");
    return 2;
}

using var port = new SerialPort(args[1], 9600);
port.Open();
Console.WriteLine($"{args[0]} 替身在 {args[1]} 上应答");
switch (args[0])
{
    case "modbus":
        new ModbusSlave(args[2..]).Serve(port);
        break;
    case "rk9920":
        new Rk9920Tester(args.Length > 2 ? args[2] : "0").Serve(port);
        break;
    case "hcbsq":
        new HcBsqScale(double.Parse(args[2], CultureInfo.InvariantCulture), double.Parse(args[3], CultureInfo.InvariantCulture), args.Contains("continuous")).Serve(port);
        break;
    default:
        Console.Error.WriteLine($"未知设备: {args[0]}");
        return 2;
}
return 0;
