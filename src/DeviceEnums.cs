using RJCP.IO.Ports;

namespace SyneZo.DataCollection
{
    /// <summary>
    /// 手持颗粒数测试仪
    /// </summary>
    public enum HC_BSQ_SerialMode
    {
        /// <summary>
        /// 响应模式
        /// </summary>
        Response = 0,
        /// <summary>
        /// 连续模式
        /// </summary>
        Continuous
    }

    /// <summary>
    /// 手持颗粒数测试仪
    /// </summary>
    public enum HC_BSQ_ByteOrder
    {
        /// <summary>
        /// ABCD is pinned to 0 and CDAB takes the implicit 1. Inserting a member before CDAB would
        /// change its number.
        /// </summary>
        ABCD = 0,
        CDAB
    }
    
    /// <summary>
    /// 离子风机-铱
    /// </summary>
    public enum Art_DAM3161OutputType
    {
        /// <summary>
        /// Output types run from 11 to 14 without gaps. Each value is set explicitly, so reordering
        /// the members keeps their numbers.
        /// </summary>
        Current0To20mA = 11,
        Current4To20mA = 12,
        Voltage0To5V = 13,
        Voltage0To10V = 14,
    }

    /// <summary>
    /// RK9920耐压泄露测试仪
    /// </summary>
    public enum RK9920TestMode
    {
        /// <summary>
        /// 交流。范围:50~500UA
        /// </summary>
        AC = 1,
        /// <summary>
        /// 直流。范围:5~500UA
        /// </summary>
        DC = 2,
        /// <summary>
        /// 绝缘电阻。范围:0~1000MΩ
        /// </summary>
        IR = 3,
    }

    /// <summary>
    /// RK9920耐压泄露测试仪
    /// </summary>
    public enum RK9920TestParameter
    {
        /// <summary>
        /// 测试电压或测试功率。范围:127~4300
        /// </summary>
        VOLT = 0,
        /// <summary>
        /// 耐压上限值  (与RANG参数相对应)
        /// </summary>
        UPLM = 1,
        /// <summary>
        /// 耐压下限值(功率测试时为功重下限值) (与RANG参数相对应)
        /// </summary>
        DNLM = 2,
        /// <summary>
        /// 耐压时间  范围: 0.1~6000.0
        /// </summary>
        TTIM = 3,
        /// <summary>
        /// 电弧检测设置  范围: 0关闭,1打开
        /// </summary>
        ARC = 4,
        /// <summary>
        /// 上升时间(0~99.9S)
        /// </summary>
        RTIM = 5,
        /// <summary>
        /// 下降时间  范围: 0~99.9s
        /// </summary>
        FTIM = 6,
        /// <summary>
        /// 工作频率  范围: 1-交流50Hz 2-交流60Hz 3-400Hz
        /// </summary>
        FREQ = 7,
        /// <summary>
        /// 耐压同步设置  范围: 0-关闭　1-打开
        /// </summary>
        RAMP = 8,
        /// <summary>
        /// 量程  范围: 1-交流及直流泄漏档  2-功率档  3-绝缘电阻档
        /// </summary>
        RANG = 9,
    }

    /// <summary>
    /// 江西庸天宇软测定仪
    /// </summary>
    public enum Resolution
    {
        /// <summary>
        /// 整数级
        /// </summary>
        IntegerBit = 1,
        /// <summary>
        /// 1位小数
        /// </summary>
        DecimalBit = 2,
        /// <summary>
        /// 2位小数
        /// </summary>
        DecimalTwoBit = 3,
        /// <summary>
        /// 3位小数
        /// </summary>
        DecimalThreeBit = 4
    }

    /// <summary>
    /// 奥立特气密性测试仪603T
    /// </summary>
    public enum AL_T603Station
    {
        /// <summary>
        /// A工位
        /// </summary>
        StationA = 0,
        /// <summary>
        /// B工位
        /// </summary>
        StationB = 1
    }

    /// <summary>
    /// 压力模式
    /// </summary>
    public enum AL_T603PressureMode
    {
        /// <summary>
        /// 正压
        /// </summary>
        Positive = 0,
        /// <summary>
        /// 负压
        /// </summary>
        Negative = 1
    }

    /// <summary>
    /// 压力单位
    /// </summary>
    public enum AL_T603PressureUnit
    {
        /// <summary>
        /// 千帕(kPa)
        /// </summary>
        kPa = 0,
        /// <summary>
        /// 千克/平方厘米(kg/cm²)
        /// </summary>
        kgPerCm2 = 1,
        /// <summary>
        /// 磅力/平方英寸(PSI)
        /// </summary>
        PSI = 2,
        /// <summary>
        /// 毫米水柱(mmH2O)
        /// </summary>
        mmH2O = 3,
        /// <summary>
        /// 毫米汞柱(mmHg)
        /// </summary>
        mmHg = 4,
        /// <summary>
        /// 帕(Pa)
        /// </summary>
        Pa = 5,
        /// <summary>
        /// 巴(bar)
        /// </summary>
        bar = 6,
        /// <summary>
        /// 毫巴(mbar)
        /// </summary>
        mbar = 7
    }

    /// <summary>
    /// 泄漏量单位（气压测试仪模块适用）
    /// </summary>
    public enum AL_T603LeakUnit
    {
        /// <summary>
        /// 帕(Pa)
        /// </summary>
        Pa = 0,
        /// <summary>
        /// 帕/秒(Pa/s)
        /// </summary>
        PaPerSecond = 1,
        /// <summary>
        /// 毫升/秒(ml/s)
        /// </summary>
        mLPerSecond = 2,
        /// <summary>
        /// 毫升/分钟(ml/min)
        /// </summary>
        mLPerMinute = 3,
        /// <summary>
        /// 标况毫升/分钟(cc/min)
        /// </summary>
        ccPerMinute = 4
    }

    /// <summary>
    /// 泄漏量单位（真空测试仪模块适用）
    /// </summary>
    public enum AL_T603LeakUnitParameter
    {
        /// <summary>
        /// Pa
        /// </summary>
        Pa = 0,
        /// <summary>
        /// Pa/S
        /// </summary>
        PaPerSecond = 1,
        /// <summary>
        /// ml/S
        /// </summary>
        mLPerSecond = 2,
        /// <summary>
        /// ml/min
        /// </summary>
        mLPerMinute = 3
    }

    /// <summary>
    /// 测试阶段
    /// </summary>
    public enum AL_T603TestPhase
    {
        /// <summary>
        /// 待机（字符“0”）
        /// </summary>
        Standby = 0x30,      // '0'
        /// <summary>
        /// 延时1（字符“1”）
        /// </summary>
        Delay1 = 0x31,       // '1'
        /// <summary>
        /// 延时2（字符“2”）
        /// </summary>
        Delay2 = 0x32,       // '2'
        /// <summary>
        /// 延时3（字符“3”）
        /// </summary>
        Delay3 = 0x33,       // '3'
        /// <summary>
        /// 充气（字符“4”）
        /// </summary>
        Inflate = 0x34,      // '4'
        /// <summary>
        /// 放气（字符“5”）
        /// </summary>
        Deflate = 0x35,      // '5'
        /// <summary>
        /// 平衡1（字符“6”）
        /// </summary>
        Balance1 = 0x36,     // '6'
        /// <summary>
        /// 平衡2（字符“7”）
        /// </summary>
        Balance2 = 0x37,     // '7'
        /// <summary>
        /// 测试（字符“8”）
        /// </summary>
        Testing = 0x38,      // '8'
        /// <summary>
        /// 吹气（字符“9”）
        /// </summary>
        Blow = 0x39,         // '9'
        /// <summary>
        /// 排气
        /// </summary>
        Exhaust = 0x3130,
        /// <summary>
        /// 延时4
        /// </summary>
        Delay4 = 0x3131,
        /// <summary>
        /// 延时5
        /// </summary>
        Delay5 = 0x3132,
        /// <summary>
        /// 延时6
        /// </summary>
        Delay6 = 0x3133,
        /// <summary>
        /// 查泡
        /// </summary>
        Bubble = 0x3230
    }

    /// <summary>
    /// 测试结果代码
    /// </summary>
    public enum AL_T603TestResultCode
    {
        /// <summary>
        /// 正常（=1）
        /// </summary>
        OK = 0x01,
        /// <summary>
        /// 正超差（=2）
        /// </summary>
        PositiveNG = 0x02,
        /// <summary>
        /// 大漏（=3）
        /// </summary>
        LargeLeak = 0x03,
        /// <summary>
        /// 正超阈（=4）
        /// </summary>
        PositiveOverRange = 0x04,
        /// <summary>
        /// 负超差（=5）
        /// </summary>
        NegativeNG = 0x05,
        /// <summary>
        /// 负超阈（=6）
        /// </summary>
        NegativeOverRange = 0x06,
        /// <summary>
        /// 压力不足（=7）
        /// </summary>
        PressureInsufficient = 0x07,
        /// <summary>
        /// 压力过限（=9）
        /// </summary>
        PressureOverLimit = 0x09
    }
}
