namespace SyneZo.DataCollection
{
    /// <summary>
    /// 测试仪数值与单位的Models
    /// </summary>
    public class RK9920TestValue
    {
        /// <summary>
        /// 数值
        /// </summary>
        public double Value { get; set; }
        /// <summary>
        /// 单位
        /// </summary>
        public string Unit { get; set; }
        /// <summary>
        /// 原始字符串
        /// </summary>
        public string RawString { get; set; }
        /// <summary>
        /// 是否关闭
        /// </summary>
        public bool IsOff { get; set; }
    }

    /// <summary>
    /// 测试结果 Models
    /// </summary>
    public class RK9920TestResult
    {
        /// <summary>
        /// 测试步骤
        /// </summary>
        public int Step { get; set; }
        /// <summary>
        /// 测试模式
        /// </summary>
        public string Mode { get; set; }
        /// <summary>
        /// 测试电压
        /// </summary>
        public RK9920TestValue Voltage { get; set; }
        /// <summary>
        /// 上限值
        /// </summary>
        public RK9920TestValue UpLimit { get; set; }
        /// <summary>
        /// 下限值
        /// </summary>
        public RK9920TestValue DownLimit { get; set; }
        /// <summary>
        /// 测试结果值
        /// </summary>
        public RK9920TestValue ResultValue { get; set; }
        /// <summary>
        /// 是否合格（状态为 PASS）
        /// </summary>
        public bool IsPass { get; set; }
        /// <summary>
        /// 测试状态
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// 原始字符串
        /// </summary>
        public string RawData { get; set; }
    }
}
