using System;

namespace SyneZo.DataCollection.Enum
{
    /// <summary>
    /// One reading from the tester, kept both parsed and as the raw text so the original can be
    /// checked.
    /// </summary>
    public class RK9920TestValue
    {
        /// <summary>
        /// 电压值数值部分
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// 电压值单位（如：kV）
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// 原始电压值字符串（如：0.500 kV）
        /// </summary>
        public string RawString { get; set; }

        /// <summary>
        /// 是否为OFF状态
        /// </summary>
        public bool IsOff { get; set; }
    }
}
