using System.Globalization;
using System.Threading.Tasks;
using Devices;
using Xunit;

namespace SyneZo.DataCollection.Tests
{
    /// <summary>
    /// Chinarek_RK9920 经 SerialPortStream 与测试仪替身的行协议
    /// </summary>
    public class Rk9920Tests
    {
        [Fact]
        public async Task SetAndVerifyTestMode_ReadsBackTheModeSet()
        {
            var tester = new Rk9920Tester("0");
            using var pair = new PortPair(tester.Serve);
            // The driver takes the raw SerialPortStream, not pair.Master.
            var driver = new Chinarek_RK9920(pair.AppPort);

            var result = await driver.SetAndVerifyTestModeAsync(RK9920TestMode.IR);

            Assert.True(result.IsSuccess, result.Message);
            Assert.Equal(3, tester.Mode);
            Assert.Equal(RK9920TestMode.IR, await driver.GetTestModeAsync());
        }

        [Fact]
        public async Task SetAndVerifyParameter_ReadsBackTheValueSet()
        {
            var tester = new Rk9920Tester("0");
            using var pair = new PortPair(tester.Serve);
            var driver = new Chinarek_RK9920(pair.AppPort);

            var result = await driver.SetAndVerifyParameterAsync(RK9920TestMode.DC, RK9920TestParameter.UPLM, 2.5);

            Assert.True(result.IsSuccess, result.Message);
            // Settings are keyed as mode:parameter, and the value is expected exactly as the text
            // "2.5".
            Assert.Equal("2.5", tester.Settings["DC:UPLM"]);
            Assert.Equal("2.5", await driver.GetParameterAsync(RK9920TestMode.DC, RK9920TestParameter.UPLM));

            // 以逗号为小数点的区域设置下，下发与回读的数值仍以小数点书写
            var commaCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            commaCulture.NumberFormat.NumberDecimalSeparator = ",";
            // With "." as the group separator, a culture-aware parse would read "1.5" as 15, so a
            // read-back parsed that way would not match.
            commaCulture.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = commaCulture;
            var commaResult = await driver.SetAndVerifyParameterAsync(RK9920TestMode.DC, RK9920TestParameter.VOLT, 1.5);

            Assert.True(commaResult.IsSuccess, commaResult.Message);
            Assert.Equal("1.5", tester.Settings["DC:VOLT"]);
        }

        [Fact]
        public async Task StartTest_ParsesTheResultLine()
        {
            var tester = new Rk9920Tester("0.35");
            using var pair = new PortPair(tester.Serve);
            var driver = new Chinarek_RK9920(pair.AppPort);
            // The test sets AC mode with 1.5 kV and a 0.5 mA upper limit but no lower limit, which
            // the result line is expected to report as off.
            await driver.SetTestModeAsync(RK9920TestMode.AC);
            await driver.SetParameterAsync(RK9920TestMode.AC, RK9920TestParameter.VOLT, 1.5);
            await driver.SetParameterAsync(RK9920TestMode.AC, RK9920TestParameter.UPLM, 0.5);

            var result = await driver.StartTestAsync(5000);
            await driver.StopTestAsync();

            Assert.True(result.IsSuccess, result.Message);
            var data = result.Data;
            // The step, mode, verdict and every value with its unit must be split out of the
            // single result line.
            Assert.Equal((1, "AC", "PASS", true), (data.Step, data.Mode, data.Status, data.IsPass));
            Assert.Equal((1.5, "kV"), (data.Voltage.Value, data.Voltage.Unit));
            Assert.Equal((0.5, "mA"), (data.UpLimit.Value, data.UpLimit.Unit));
            Assert.True(data.DownLimit.IsOff);
            Assert.Equal((0.35, "mA"), (data.ResultValue.Value, data.ResultValue.Unit));
            // 停止命令不回复，之后的查询仍对应自己的回答
            Assert.Equal("1", await driver.QueryAsync("FUNC:SOUR:STEP:MODE?"));
        }
    }
}
