using System;
using System.Threading.Tasks;
using Devices;
using SyneZo.Core.Models;
using Xunit;

namespace SyneZo.DataCollection.Tests
{
    /// <summary>
    /// 各驱动的拒绝与失败路径：结果以失败的 BaseResponse 返回，不抛出
    /// </summary>
    public class ErrorPathTests
    {
        [Fact]
        public async Task OutOfRangeArguments_AreRefusedBeforeAnythingIsSent()
        {
            // The slave starts empty, so anything in its coils or holding registers afterwards was
            // written by one of the calls below.
            var slave = new ModbusSlave();
            using var pair = new PortPair(slave.Serve);
            var card = new Art_DAM3161(pair.Master);
            var relay = new ZSTechnology_Relay(pair.Master, 0, 8);

            var refused = new[]
            {
                await card.WriteChannelOutputTypeAsync(1, 17, Art_DAM3161OutputType.Voltage0To5V),
                await card.WriteChannelOutputTypeAsync(1, 1, (Art_DAM3161OutputType)99),
                await card.WriteChannelOutputValueAsync(1, 0, 1, Art_DAM3161OutputType.Voltage0To5V),
                await card.WriteChannelOutputValueAsync(1, 1, 21, Art_DAM3161OutputType.Current0To20mA),
                await card.WriteChannelOutputValueAsync(1, 1, double.NaN, Art_DAM3161OutputType.Current0To20mA),
                await card.ConfigureChannelAsync(1, 1, Art_DAM3161OutputType.Current4To20mA, 3.9),
                await card.WriteChannelsOutputTypeAsync(1, 10, 8, Art_DAM3161OutputType.Voltage0To5V),
                await card.WriteChannelsOutputValueAsync(1, 1, 0, 1, Art_DAM3161OutputType.Voltage0To5V),
                await relay.OperateSingleRelay(1, 8, true),
                await relay.OperateBatchRelay(1, 6, new[] { true, true, true }),
                await new Art_DAM3153N(pair.Master, 10).WriteBaudRateAsync(255, (BaudRates)300),
            };

            Assert.All(refused, r => Assert.False(r.IsSuccess));
            Assert.All(refused, r => Assert.NotNull(r.Exception));
            // ConfigureChannelAsync 先写类型：值被拒时类型已写入，此外没有任何写入
            Assert.Equal(12, Assert.Single(slave.Holding).Value);
            // No coil was written, so neither relay call sent a frame.
            Assert.Empty(slave.Coils);
        }

        [Fact]
        public async Task ModbusDevice_NotAnswering_GivesFailedResponseWithTheMastersTimeout()
        {
            // No serve method is given, so nothing answers and the master's read gives up after
            // 300 ms.
            using var pair = new PortPair(null, readTimeout: 300);

            var result = await new Sunward_S2PT(pair.Master).ReadTemperature(1);

            Assert.False(result.IsSuccess);
            Assert.Null(result.Data);
            Assert.IsType<TimeoutException>(result.Exception);
            // This prefix is the one ModbusResponse puts on a failed exchange, so the driver
            // passes the master's message on as its own.
            Assert.StartsWith("Modbus 通讯失败", result.Message);
        }

        [Fact]
        public async Task ModbusDevice_ExceptionReply_GivesFailedResponseWithTheMastersException()
        {
            // 一次读取 126 个寄存器超出 Modbus 上限，从站回异常码 03
            var slave = new ModbusSlave();
            using var pair = new PortPair(slave.Serve);

            var result = await new ZSTechnology_Relay(pair.Master, 126, 0).ReadInputRelayState(1);

            Assert.False(result.IsSuccess);
            // The text comes from the master's exception for an exception reply, so the driver
            // keeps that exception instead of making its own.
            Assert.Contains("异常码 03", result.Exception.Message);
        }

        [Fact]
        public async Task Rk9920_ParameterTheModeDoesNotTake_IsRefused_AndOffReadbackFails()
        {
            var tester = new Rk9920Tester("0");
            using var pair = new PortPair(tester.Serve);
            var driver = new Chinarek_RK9920(pair.AppPort);

            var refused = await driver.SetAndVerifyParameterAsync(RK9920TestMode.AC, RK9920TestParameter.RANG, 1);
            await Assert.ThrowsAsync<ArgumentException>(() => driver.GetParameterAsync(RK9920TestMode.IR, RK9920TestParameter.ARC));
            // Setting DNLM to 0 makes the tester drop the limit and answer OFF when read back,
            // which the verification reports as a failure.
            var off = await driver.SetAndVerifyParameterAsync(RK9920TestMode.AC, RK9920TestParameter.DNLM, 0);

            Assert.IsType<ArgumentException>(refused.Exception);
            // Empty settings show that the refused RANG was never sent and that the 0 for DNLM
            // left nothing stored.
            Assert.Empty(tester.Settings);
            Assert.False(off.IsSuccess);
            Assert.Contains("OFF", off.Exception.Message);
        }

        [Fact]
        public async Task ScaleCommands_TheScaleDoesNotSupport_AreRefused()
        {
            var slave = new ModbusSlave();
            using var pair = new PortPair(slave.Serve);
            IElectronicScale serial = new HC_BSQ_Serial(pair.AppPort);

            var refused = new BaseResponse[]
            {
                await new HC_BSQ_Modbus(pair.Master).WriteCommandAsync(1, ScaleCommand.ClearAccumulate),
                await new QS_ST_08(pair.Master).WriteCommandAsync(1, ScaleCommand.SwitchUnit),
                await serial.WriteCommandAsync(1, ScaleCommand.Print),
                await serial.ReadAccumulateAsync(1),
            };

            Assert.All(refused, r => Assert.IsType<NotSupportedException>(r.Exception));
            // Empty holding registers show that neither Modbus scale driver wrote its refused
            // command.
            Assert.Empty(slave.Holding);
        }
    }
}
