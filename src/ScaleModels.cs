namespace SyneZo.DataCollection
{
    /// <summary>
    /// 数字电子秤状态结构体
    /// </summary>
    public class ScaleStatus
    {
        /// <summary>
        /// 是否零位
        /// </summary>
        public bool IsZero { get; set; }

        /// <summary>
        /// 是否稳定
        /// </summary>
        public bool IsStable { get; set; }

        /// <summary>
        /// 是否有皮重
        /// </summary>
        public bool HasTare { get; set; }

        /// <summary>
        /// 是否过载
        /// </summary>
        public bool IsOverload { get; set; }

        /// <summary>
        /// 是否低于最小量程
        /// </summary>
        public bool IsBelowMin { get; set; }

        /// <summary>
        /// 是否超过最大量程
        /// </summary>
        public bool IsAboveMax { get; set; }

        /// <summary>
        /// 当前重量是否合格
        /// </summary>
        public bool IsQualified { get; set; }

        /// <summary>
        /// 原始状态数据
        /// </summary>
        public ushort RawStatus { get; set; }
    }

    /// <summary>
    /// 累计数据结构体
    /// </summary>
    public class ScaleAccumulate
    {
        /// <summary>
        /// 累计次数
        /// </summary>
        public long AccumulateCount { get; set; }

        /// <summary>
        /// 累计净重
        /// </summary>
        public double AccumulateNetWeight { get; set; }

        /// <summary>
        /// 累计皮重
        /// </summary>
        public double AccumulateTareWeight { get; set; }
    }
}
