namespace SyneZo.DataCollection
{
    /// <summary>
    /// AL-T603 检漏仪测试结果数据
    /// </summary>
    public class AL_T603TestResult
    {
        /// <summary>
        /// 记录号
        /// </summary>
        public string RecordNo { get; set; }

        /// <summary>
        /// 时间
        /// </summary>
        public string TimeStr { get; set; }

        /// <summary>
        /// 工号
        /// </summary>
        public string WorkerNo { get; set; }

        /// <summary>
        /// 工件号
        /// </summary>
        public string WorkpieceNo { get; set; }

        /// <summary>
        /// 泄漏值结果符号
        /// </summary>
        public int ResultSign { get; set; }

        /// <summary>
        /// 泄漏值
        /// </summary>
        public double LeakValue { get; set; }

        /// <summary>
        /// 泄漏值单位
        /// </summary>
        public AL_T603LeakUnit Unit { get; set; }

        /// <summary>
        /// 测试结果状态
        /// </summary>
        public AL_T603TestResultCode ResultCode { get; set; }

        /// <summary>
        /// 检测通道
        /// </summary>
        public int Channel { get; set; }

        /// <summary>
        /// 压力值
        /// </summary>
        public double Pressure { get; set; }

        /// <summary>
        /// 工位类型
        /// </summary>
        public AL_T603Station Station { get; set; }

        /// <summary>
        /// 压力显示模式
        /// </summary>
        public AL_T603PressureMode Mode { get; set; }

        /// <summary>
        /// 是否合格
        /// </summary>
        public bool IsPass { get; set; }

        /// <summary>
        /// 原始数据报文的 Hex 字符串
        /// </summary>
        public string RawData { get; set; }
    }

    /// <summary>
    /// 探头实时数据：测试阶段压力、漏率实时监测数据
    /// </summary>
    public class AL_T603RealTimeData
    {
        /// <summary>
        /// 检测阶段原始值
        /// </summary>
        public string PhaseRaw { get; set; }

        /// <summary>
        /// 检测阶段描述
        /// </summary>
        public string PhaseDescription { get; set; }

        /// <summary>
        /// 当前压力值
        /// </summary>
        public double Pressure { get; set; }

        /// <summary>
        /// 当前泄漏值
        /// </summary>
        public double LeakValue { get; set; }

        /// <summary>
        /// 实时温度值
        /// </summary>
        public double Temperature { get; set; }

        /// <summary>
        /// 原始数据报文 Hex 字符串
        /// </summary>
        public string RawData { get; set; }
    }

    /// <summary>
    /// 通道参数：延时、充放气时间及上下限配置
    /// </summary>
    public class AL_T603ChannelParameter
    {
        /// <summary>
        /// 通道
        /// </summary>
        public int Channel { get; set; }

        /// <summary>
        /// 延时 P1
        /// </summary>
        public int Delay1 { get; set; }

        /// <summary>
        /// 延时 P2
        /// </summary>
        public int Delay2 { get; set; }

        /// <summary>
        /// 延时 P3
        /// </summary>
        public int Delay3 { get; set; }

        /// <summary>
        /// 充气时间
        /// </summary>
        public int InflateTime { get; set; }

        /// <summary>
        /// 泄气时间
        /// </summary>
        public double DeflateTime { get; set; }

        /// <summary>
        /// 平衡时间 1
        /// </summary>
        public int Balance1 { get; set; }

        /// <summary>
        /// 平衡时间 2
        /// </summary>
        public int Balance2 { get; set; }

        /// <summary>
        /// 测试时间
        /// </summary>
        public int TestTime { get; set; }

        /// <summary>
        /// 吹气时间
        /// </summary>
        public int BlowTime { get; set; }

        /// <summary>
        /// 排气时间
        /// </summary>
        public int ExhaustTime { get; set; }

        /// <summary>
        /// 延时 4
        /// </summary>
        public int Delay4 { get; set; }

        /// <summary>
        /// 延时 5
        /// </summary>
        public int Delay5 { get; set; }

        /// <summary>
        /// 延时 6
        /// </summary>
        public int Delay6 { get; set; }

        /// <summary>
        /// 泄漏上限值
        /// </summary>
        public double LeakUpperLimit { get; set; }

        /// <summary>
        /// 泄漏下限值
        /// </summary>
        public double LeakLowerLimit { get; set; }

        /// <summary>
        /// 泄漏量单位
        /// </summary>
        public AL_T603LeakUnitParameter? LeakUnit { get; set; }

        /// <summary>
        /// 压力单位
        /// </summary>
        public AL_T603PressureUnit? PressureUnit { get; set; }

        /// <summary>
        /// 工作容积
        /// </summary>
        public double? WorkingVolume { get; set; }

        /// <summary>
        /// 标准容积
        /// </summary>
        public double? StandardVolume { get; set; }

        /// <summary>
        /// 设定压力
        /// </summary>
        public double? SetPressure { get; set; }

        /// <summary>
        /// 设定压力上限
        /// </summary>
        public double? SetPressureUpperLimit { get; set; }

        /// <summary>
        /// 设定压力下限
        /// </summary>
        public double? SetPressureLowerLimit { get; set; }

        /// <summary>
        /// 原始数据报文的 Hex 字符串
        /// </summary>
        public string RawData { get; set; }
    }
}
