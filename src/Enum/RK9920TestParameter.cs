using System;

namespace SyneZo.DataCollection.Enum
{
    /// <summary>
    /// Parameter names as used by the tester; each member name is spelled as the instrument
    /// keyword, so renaming breaks any code that builds commands from ToString().
    /// </summary>
    public enum RK9920TestParameter
    {
        /// <summary>
        /// 当前试验设定电压
        /// </summary>
        VOLT,

        /// <summary>
        /// 上限设定
        /// </summary>
        UPLM,

        /// <summary>
        /// 下限设定
        /// </summary>
        DNLM,

        /// <summary>
        /// 设定试验时间
        /// </summary>
        TTIM,

        /// <summary>
        /// 电弧检出时限
        /// </summary>
        ARC,

        /// <summary>
        /// 试验上升时间
        /// </summary>
        RTIM,

        /// <summary>
        /// 试验下降时间
        /// </summary>
        FTIM,

        /// <summary>
        /// 输出频率
        /// </summary>
        FREQ,

        /// <summary>
        /// 耐压屏显的 ramp 功能（绦ramp）开启/关闭
        /// </summary>
        RAMP,

        /// <summary>
        /// 当前量程档
        /// </summary>
        RANG
    }
}
