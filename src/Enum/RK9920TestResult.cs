using System;
using System.ComponentModel.DataAnnotations;

namespace SyneZo.DataCollection.Enum
{
    /// <summary>
    /// One parsed step result. IsPass and Status are separate fields, so code filling them must
    /// keep them consistent.
    /// </summary>
    public class RK9920TestResult
    {
        /// <summary>
        /// 当前步骤编号（如：1）
        /// </summary>
        public int Step { get; set; }

        /// <summary>
        /// 测试模式（如：AC、DC、IR）
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// 设定电压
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
        /// 测试结果值（如实际漏电流）
        /// </summary>
        public RK9920TestValue ResultValue { get; set; }

        /// <summary>
        /// 是否合格（true=PASS，false=FAIL）
        /// </summary>
        public bool IsPass { get; set; }

        /// <summary>
        /// 测试状态（如：PASS、FAIL、ERROR）
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// 原始报文（可选，调试用）
        /// </summary>
        public string RawData { get; set; }
    }
}
