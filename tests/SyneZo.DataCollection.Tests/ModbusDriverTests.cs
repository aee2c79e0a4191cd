using System.Linq;
using System.Threading.Tasks;
using Devices;
using Xunit;

namespace SyneZo.DataCollection.Tests
{
    /// <summary>
    /// 各 Modbus 驱动经 ModbusRtuMaster 与 socat 串口对访问 Modbus 从站替身
    /// </summary>
    public class ModbusDriverTests
    {
        [Fact]
        public async Task Art_DAM3153N_ReadRealTimeValue_ScalesUnipolarAndBipolarAndTruncates()
        {
            // The eight input registers from address 0 hold zero, full scale, mid scale, one fifth
            // of full scale (13107 / 65535 = 0.2), a single count, and then zeros.
            var slave = new ModbusSlave("input:0=0,65535,32768,13107,1,0,0,0");
            using var pair = new PortPair(slave.Serve);

            // With range 10 unipolar, 65535 gives 10, 13107 gives 2.0, 32768 gives 5.00008 shown
            // as 5.0, and a single count gives 0.00015, which must come out as 0.
            var unipolar = await new Art_DAM3153N(pair.Master, 10).ReadRealTimeValueAsync(1);
            // Bipolar spans -10 to +10, so 13107 gives 0.2 × 20 − 10 = −6, and 32768 gives about
            // +0.0003, which drops to 0 at two places.
            var bipolar = await new Art_DAM3153N(pair.Master, 10, isNegative: true, decimalPlaces: 2).ReadRealTimeValueAsync(1);

            Assert.True(unipolar.IsSuccess, unipolar.Message);
            Assert.Equal(new[] { 0, 10, 5.0, 2.0, 0, 0, 0, 0 }, unipolar.Data);
            // 双极性：0 → -10，满量程 → +10；-9.99969 截断为 -9.99 而不是四舍五入为 -10
            Assert.Equal(new[] { -10, 10, 0, -6, -9.99, -10, -10, -10 }, bipolar.Data);
        }

        [Fact]
        public async Task Art_DAM3153N_ReadHistoryMinAndMax_ReadTheirOwnBlocks()
        {
            // The min and max history blocks are seeded as mirror images, so if either read used
            // the other block the two expected arrays would swap and both assertions would fail.
            var slave = new ModbusSlave("input:0x124=13107,0,0,0,0,0,0,65535", "input:0xE1=65535,0,0,0,0,0,0,13107");
            using var pair = new PortPair(slave.Serve);
            var module = new Art_DAM3153N(pair.Master, 5);

            // Range 5 here, so 13107 gives 1.0 and 65535 gives 5.
            var min = await module.ReadHistoryMinValueAsync(3);
            var max = await module.ReadHistoryMaxValueAsync(3);

            Assert.Equal(new[] { 1.0, 0, 0, 0, 0, 0, 0, 5 }, min.Data);
            Assert.Equal(new[] { 5.0, 0, 0, 0, 0, 0, 0, 1 }, max.Data);
        }

        [Fact]
        public async Task Art_DAM3153N_ClearHistory_SetsEightCoils()
        {
            var slave = new ModbusSlave();
            using var pair = new PortPair(slave.Serve);
            var module = new Art_DAM3153N(pair.Master, 10);

            Assert.True((await module.ClearHistoryMinValueAsync(1)).IsSuccess);
            Assert.True((await module.ClearHistoryMaxValueAsync(1)).IsSuccess);

            // Min clearing is expected to set the eight coils from 0x049D, and max clearing the
            // eight from 0x045A. Both sides are sorted, so the order of writes does not matter,
            // and any stray coil left true breaks the match.
            Assert.Equal(Enumerable.Range(0x049D, 8).Concat(Enumerable.Range(0x045A, 8)).Select(a => (ushort)a).OrderBy(a => a), slave.Coils.Where(c => c.Value).Select(c => c.Key).OrderBy(a => a));
        }

        [Fact]
        public async Task BaudRateAndParity_CodesLandInRegisters0x85And0x86()
        {
            var slave = new ModbusSlave();
            using var pair = new PortPair(slave.Serve);
            // All three drivers share one slave, so the DAM3159HA writes overwrite 0x85 and 0x86,
            // and the later assertions see only its codes.
            var dam3153 = new Art_DAM3153N(pair.Master, 10);
            var dam3159 = new Art_DAM3159HA(pair.Master, 10);
            var resistanceBox = new HY_R08_88N1(pair.Master);

            Assert.Equal(8, dam3153.GetBaudRateList().Count);
            Assert.DoesNotContain(BaudRates.BR1200, resistanceBox.GetBaudRateList());
            Assert.Equal(new[] { Paritys.None, Paritys.Even, Paritys.Odd }, dam3159.GetParityList());
            Assert.Equal(3, resistanceBox.GetParityList().Count);

            // For the DAM3153N, 19200 baud is expected as code 4 and odd parity as code 2.
            Assert.True((await dam3153.WriteBaudRateAsync(255, BaudRates.BR19200)).IsSuccess);
            Assert.True((await dam3153.WriteParityAsync(255, Paritys.Odd)).IsSuccess);
            Assert.Equal(4, slave.Holding[0x85]);
            Assert.Equal(2, slave.Holding[0x86]);

            // For the DAM3159HA, 115200 baud is expected as code 7 and even parity as code 1.
            Assert.True((await dam3159.WriteBaudRateAsync(255, BaudRates.BR115200)).IsSuccess);
            Assert.True((await dam3159.WriteParityAsync(255, Paritys.Even)).IsSuccess);
            Assert.Equal(7, slave.Holding[0x85]);
            Assert.Equal(1, slave.Holding[0x86]);
        }

        [Fact]
        public async Task Art_DAM3159HA_ReadRealTimeValue_TwoDecimals()
        {
            var slave = new ModbusSlave("input:0=13107,65535,0,32768,1,0,0,0");
            using var pair = new PortPair(slave.Serve);

            // Range 5 at two decimals: 32768 gives 2.50004, kept as 2.5, and one count gives
            // 0.00008, kept as 0.
            var values = await new Art_DAM3159HA(pair.Master, 5).ReadRealTimeValueAsync(1);

            Assert.Equal(new[] { 1.0, 5, 0, 2.5, 0, 0, 0, 0 }, values.Data);
        }

        [Fact]
        public async Task Art_DAM3161_SingleChannel_WritesTypeAndScaledValue()
        {
            var slave = new ModbusSlave();
            using var pair = new PortPair(slave.Serve);
            var card = new Art_DAM3161(pair.Master);

            // Channel 3 puts its type in holding 988 and its value in 793, and channel 16 uses
            // 1001 and 806, so each block steps by one register per channel.
            Assert.True((await card.WriteChannelOutputTypeAsync(1, 3, Art_DAM3161OutputType.Current4To20mA)).IsSuccess);
            Assert.True((await card.WriteChannelOutputValueAsync(1, 3, 12, Art_DAM3161OutputType.Current4To20mA)).IsSuccess);
            Assert.True((await card.ConfigureChannelAsync(1, 16, Art_DAM3161OutputType.Voltage0To10V, 2.5)).IsSuccess);

            // 12 is the type code for 4–20 mA, and 12 mA sits halfway along 4–20 mA, giving 2048
            // counts.
            Assert.Equal(12, slave.Holding[988]);
            Assert.Equal(2048, slave.Holding[793]);
            // 14 is the type code for 0–10 V, and 2.5 V is a quarter of 10 V, giving 1024 counts.
            Assert.Equal(14, slave.Holding[1001]);
            Assert.Equal(1024, slave.Holding[806]);
        }

        [Fact]
        public async Task Art_DAM3161_ChannelBlock_OneWriteForEachRegisterBlock()
        {
            var slave = new ModbusSlave();
            using var pair = new PortPair(slave.Serve);
            var card = new Art_DAM3161(pair.Master);

            // Two channels from 5 land at 990–991 and 795–796, and four channels from 13 land at
            // 998–1001 and 803–806.
            Assert.True((await card.WriteChannelsOutputTypeAsync(1, 5, 2, Art_DAM3161OutputType.Voltage0To5V)).IsSuccess);
            Assert.True((await card.WriteChannelsOutputValueAsync(1, 5, 2, 5, Art_DAM3161OutputType.Voltage0To5V)).IsSuccess);
            Assert.True((await card.ConfigureChannelsAsync(1, 13, 4, Art_DAM3161OutputType.Current0To20mA, 10)).IsSuccess);

            Assert.Equal(new ushort[] { 13, 13 }, new[] { slave.Holding[990], slave.Holding[991] });
            // Full scale of 0–5 V is expected as 4095, not 4096. For 0–20 mA, 10 mA is half scale,
            // which gives 2048.
            Assert.Equal(new ushort[] { 4095, 4095 }, new[] { slave.Holding[795], slave.Holding[796] });
            Assert.All(Enumerable.Range(998, 4), a => Assert.Equal(11, slave.Holding[(ushort)a]));
            Assert.All(Enumerable.Range(803, 4), a => Assert.Equal(2048, slave.Holding[(ushort)a]));
            // The count is 2 + 2 + 4 + 4 registers, so any extra write to a neighbouring register
            // would raise it.
            Assert.Equal(12, slave.Holding.Count);
        }

        [Fact]
        public async Task HY_R08_88N1_ReadResistance_ByResolutionWithOpenChannels()
        {
            // Two-decimal readings sit at input 4672 as register pairs, high word first. So 0/1000
            // gives 10.00, 1/0xE240 gives 0x1E240 = 123456, which is 1234.56, and the all-ones
            // pair is expected as 40000000. Integer readings sit at 4800, where 0/1000 gives 1000.
            var slave = new ModbusSlave("input:4672=0,1000,0xFFFF,0xFFFF,1,0xE240", "input:4800=0,1000");
            using var pair = new PortPair(slave.Serve);
            var box = new HY_R08_88N1(pair.Master);

            var twoDecimals = await box.ReadResistanceOhm(1);
            var integer = await box.ReadResistanceOhm(1, Resolution.IntegerBit);

            // Channels four to eight are not seeded and are expected as 0.
            Assert.Equal(new[] { 10, 40000000, 1234.56, 0, 0, 0, 0, 0 }, twoDecimals.Data);
            Assert.Equal(1000, integer.Data[0]);
        }

        [Fact]
        public async Task Sunward_S2PT_ReadTemperature_InSignedHundredths()
        {
            // 零下的温度是有符号寄存器值：0xF830 即 -2000
            var slave = new ModbusSlave("input:0=2534,0xF830");
            using var pair = new PortPair(slave.Serve);

            // The reading 2534 in hundredths gives 25.34.
            var temperatures = await new Sunward_S2PT(pair.Master).ReadTemperature(2);

            Assert.Equal(new[] { 25.34, -20 }, temperatures.Data);
        }

        [Fact]
        public async Task ZB_GA_HW02_ReadCO_RawReading()
        {
            var slave = new ModbusSlave("input:4=0,350");
            using var pair = new PortPair(slave.Serve);

            // The CO value comes back as the raw 350, with no scaling applied.
            var co = await new ZB_GA_HW02(pair.Master).ReadCO(1);

            Assert.True(co.IsSuccess, co.Message);
            Assert.Equal(350, co.Data);
        }

        [Fact]
        public async Task ZSTechnology_Relay_ReadInputs_OneBoolPerRegister()
        {
            // The 5 in the third register still reads as true, so any nonzero register counts as
            // an active input.
            var slave = new ModbusSlave("input:0=1,0,5,0");
            using var pair = new PortPair(slave.Serve);

            var inputs = await new ZSTechnology_Relay(pair.Master, 4, 8).ReadInputRelayState(1);

            Assert.Equal(new[] { true, false, true, false }, inputs.Data);
        }

        [Fact]
        public async Task ZSTechnology_Relay_WritesCoils()
        {
            // Ten coils from 0 start true, so a clear that stops short of the relay count or runs
            // past it shows up.
            var slave = new ModbusSlave("coil:0=1,1,1,1,1,1,1,1,1,1");
            using var pair = new PortPair(slave.Serve);
            var relay = new ZSTechnology_Relay(pair.Master, 0, 8);

            // With eight relays from coil 0, CloseAllRelay clears coils 0–7 and leaves coil 8 set.
            Assert.True((await relay.CloseAllRelay(1)).IsSuccess);
            Assert.Equal(new[] { false, true }, new[] { slave.Coils[7], slave.Coils[8] });
            // Passing 10 widens the clear so that coil 9 is cleared too.
            Assert.True((await relay.CloseAllRelay(1, 10)).IsSuccess);
            Assert.False(slave.Coils[9]);

            Assert.True((await relay.OperateSingleRelay(1, 2, true)).IsSuccess);
            // The batch write from coil 5 sets coils 5 and 7 and clears 6. Everything else was
            // cleared earlier, so only 2, 5 and 7 remain true.
            Assert.True((await relay.OperateBatchRelay(1, 5, new[] { true, false, true })).IsSuccess);
            Assert.Equal(new[] { 2, 5, 7 }, slave.Coils.Where(c => c.Value).Select(c => (int)c.Key).OrderBy(a => a));
        }
    }
}
