using System.Threading.Tasks;
using Devices;
using Xunit;

namespace SyneZo.DataCollection.Tests
{
    /// <summary>
    /// 三种电子秤驱动，按调用方的用法经 IElectronicScale 访问各自的替身
    /// </summary>
    public class ScaleTests
    {
        [Fact]
        public async Task HC_BSQ_Modbus_ReadsFloatsStatusTotalsAndUnit()
        {
            // Weights are IEEE-754 singles with the high word first: 0x4120/0 = 10.0 net, 0x3F80/0
            // = 1.0 tare, and 0x4130/0 = 11.0 gross, which is net plus tare. The totals block at
            // 32 holds a count of 5, then 0x42C8/0 = 100.0.
            var slave = new ModbusSlave("holding:0=0x4120,0,0x3F80,0,0x4130,0,0x6B67,0", "holding:32=0,5,0x42C8,0",
                "holding:512=0,0x4120", "coil:0=0,1,1,0,0,1,0,0");
            using var pair = new PortPair(slave.Serve);
            IElectronicScale scale = new HC_BSQ_Modbus(pair.Master);

            Assert.Equal(10.0, (await scale.ReadWeightAsync(1)).Data);
            Assert.Equal(1.0, (await scale.ReadWeightAsync(1, ScaleWeightType.Tare)).Data);
            Assert.Equal(11.0, (await scale.ReadWeightAsync(1, ScaleWeightType.Gross)).Data);
            // The ABCD instance is expected to read the same 10.0 net weight.
            Assert.Equal(10.0, (await new HC_BSQ_Modbus(pair.Master, HC_BSQ_ByteOrder.ABCD).ReadWeightAsync(1)).Data);

            var status = (await scale.ReadStatusAsync(1)).Data;
            // The tuple follows the seeded coil order 0–6, so coils 1, 2 and 5 give stable, tared
            // and qualified.
            Assert.Equal((false, true, true, false, false, true, false),
                (status.IsZero, status.IsStable, status.HasTare, status.IsOverload, status.IsBelowMin, status.IsQualified, status.IsAboveMax));

            var totals = (await scale.ReadAccumulateAsync(1)).Data;
            Assert.Equal((5L, 100.0), (totals.AccumulateCount, totals.AccumulateNetWeight));
            Assert.Equal(ScaleUnit.Kg, (await scale.ReadUnitAsync(1)).Data);
        }

        [Fact]
        public async Task HC_BSQ_Modbus_WriteCommand_WritesOneToItsRegister()
        {
            var slave = new ModbusSlave();
            using var pair = new PortPair(slave.Serve);
            IElectronicScale scale = new HC_BSQ_Modbus(pair.Master);

            foreach (var command in new[] { ScaleCommand.Zero, ScaleCommand.Tare, ScaleCommand.SwitchUnit, ScaleCommand.Print })
            {
                Assert.True((await scale.WriteCommandAsync(1, command)).IsSuccess);
            }

            // Zero, Tare, SwitchUnit and Print each write 1 to their own register, 80 to 83 in
            // that order.
            Assert.Equal(new ushort[] { 1, 1, 1, 1 }, new[] { slave.Holding[80], slave.Holding[81], slave.Holding[82], slave.Holding[83] });
        }

        [Fact]
        public async Task HC_BSQ_Serial_ReadsFrames_InResponseModeWithAndWithoutAddress_AndContinuousMode()
        {
            // Gross is 12.5 with a tare of 2, so the default net read gives 10.5.
            var device = new HcBsqScale(12.5, 2);
            using var pair = new PortPair(device.Serve);
            IElectronicScale scale = new HC_BSQ_Serial(pair.AppPort);

            Assert.Equal(10.5, (await scale.ReadWeightAsync(1)).Data);
            // Addresses 1 and 5 both get answers, covering the two response-mode frame forms.
            Assert.Equal(12.5, (await scale.ReadWeightAsync(1, ScaleWeightType.Gross)).Data);
            Assert.Equal(2.0, (await scale.ReadWeightAsync(5, ScaleWeightType.Tare)).Data);
            var status = (await scale.ReadStatusAsync(5)).Data;
            Assert.Equal((true, false, false), (status.IsStable, status.HasTare, status.IsZero));
            Assert.Equal(ScaleUnit.Kg, (await scale.ReadUnitAsync(1)).Data);

            var streaming = new HcBsqScale(3.25, 0, continuous: true);
            using var streamPair = new PortPair(streaming.Serve);
            var weight = await new HC_BSQ_Serial(streamPair.AppPort, HC_BSQ_SerialMode.Continuous).ReadWeightAsync(1);
            Assert.True(weight.IsSuccess, weight.Exception?.ToString());
            Assert.Equal(3.25, weight.Data);
        }

        [Fact]
        public async Task HC_BSQ_Serial_WriteCommand_ChangesWhatTheScaleReportsNext()
        {
            var device = new HcBsqScale(12.5, 0);
            using var pair = new PortPair(device.Serve);
            IElectronicScale scale = new HC_BSQ_Serial(pair.AppPort);

            // Taring at a gross of 12.5 moves all of it into tare, so net then reads 0 and tare
            // reads 12.5.
            Assert.True((await scale.WriteCommandAsync(1, ScaleCommand.Tare)).IsSuccess);
            Assert.Equal(0.0, (await scale.ReadWeightAsync(1)).Data);
            Assert.Equal(12.5, (await scale.ReadWeightAsync(1, ScaleWeightType.Tare)).Data);

            Assert.True((await scale.WriteCommandAsync(1, ScaleCommand.SwitchUnit)).IsSuccess);
            Assert.Equal(ScaleUnit.Lb, (await scale.ReadUnitAsync(1)).Data);

            Assert.True((await scale.WriteCommandAsync(1, ScaleCommand.Zero)).IsSuccess);
            Assert.Equal(0.0, (await scale.ReadWeightAsync(1, ScaleWeightType.Gross)).Data);
        }

        [Fact]
        public async Task QS_ST_08_AppliesDecimalSetting_StatusBits_TotalsAndUnitCode()
        {
            // 小数位寄存器只取低 2 位：0x0103 即 3 位小数
            var slave = new ModbusSlave("holding:0=1,0x86A0,1,0x86A1,0x0103,0x25,0,1", "holding:13=0,2500,7");
            using var pair = new PortPair(slave.Serve);
            IElectronicScale scale = new QS_ST_08(pair.Master);

            // Weights are 32-bit pairs, high word first: 1/0x86A0 = 100000 and 1/0x86A1 = 100001.
            // Divided by 10³ for three decimals, they give 100.000 net and 100.001 gross.
            Assert.Equal(100.0, (await scale.ReadWeightAsync(1)).Data);
            Assert.Equal(100.001, (await scale.ReadWeightAsync(1, ScaleWeightType.Gross)).Data);
            var status = (await scale.ReadStatusAsync(1)).Data;
            // The status value 0x25 has bits 0, 2 and 5 set, and exactly three flags are expected
            // true: zero, stable and qualified.
            Assert.Equal((true, false, true, false, true), (status.IsZero, status.HasTare, status.IsStable, status.IsOverload, status.IsQualified));
            var totals = (await scale.ReadAccumulateAsync(1)).Data;
            // The totals at 13–15 are not scaled by the decimal setting, so 0/2500 reads as 2500.0
            // and 7 is the count.
            Assert.Equal((7L, 2500.0), (totals.AccumulateCount, totals.AccumulateNetWeight));
            Assert.Equal(ScaleUnit.Lb, (await scale.ReadUnitAsync(1)).Data);
        }

        [Fact]
        public async Task QS_ST_08_WriteCommand_WritesCommandCodes()
        {
            var slave = new ModbusSlave();
            using var pair = new PortPair(slave.Serve);
            IElectronicScale scale = new QS_ST_08(pair.Master);

            Assert.True((await scale.WriteCommandAsync(1, ScaleCommand.Zero)).IsSuccess);
            // Zero, Tare and Print share command register 6 with codes 1, 2 and 4, each write
            // replacing the last. ClearAccumulate uses register 16 instead.
            Assert.Equal(1, slave.Holding[6]);
            Assert.True((await scale.WriteCommandAsync(1, ScaleCommand.Tare)).IsSuccess);
            Assert.Equal(2, slave.Holding[6]);
            Assert.True((await scale.WriteCommandAsync(1, ScaleCommand.Print)).IsSuccess);
            Assert.Equal(4, slave.Holding[6]);
            Assert.True((await scale.WriteCommandAsync(1, ScaleCommand.ClearAccumulate)).IsSuccess);
            Assert.Equal(1, slave.Holding[16]);
        }
    }
}
