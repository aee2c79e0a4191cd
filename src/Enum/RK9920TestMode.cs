using System;

namespace SyneZo.DataCollection.Enum
{
    /// <summary>
    /// Explicit values start at 1, so default(RK9920TestMode) is 0 and matches no defined mode.
    /// </summary>
    public enum RK9920TestMode
    {
        /// <summary>
        /// 交流电压测试
        /// </summary>
        AC = 1,

        /// <summary>
        /// 直流电压测试
        /// </summary>
        DC = 2,

        /// <summary>
        /// 绝缘电阻测试
        /// </summary>
        IR = 3
    }
}
