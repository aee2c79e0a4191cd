using System.Threading.Tasks;
using SyneZo.Core.Models;

namespace SyneZo.DataCollection
{
    /// <summary>
    /// 数字电子秤接口
    /// </summary>
    public interface IElectronicScale
    {
        /// <summary>
        /// 读取重量数值
        /// </summary>
        /// <param name="deviceAddress">设备地址</param>
        /// <param name="weightType">重量类型：净重、毛重、皮重</param>
        Task<BaseResponse<double>> ReadWeightAsync(byte deviceAddress, ScaleWeightType weightType = ScaleWeightType.Net);

        /// <summary>
        /// 读取状态数值
        /// </summary>
        Task<BaseResponse<ScaleStatus>> ReadStatusAsync(byte deviceAddress);

        /// <summary>
        /// 读取累计数值
        /// </summary>
        Task<BaseResponse<ScaleAccumulate>> ReadAccumulateAsync(byte deviceAddress);

        /// <summary>
        /// 读取秤单位
        /// </summary>
        Task<BaseResponse<ScaleUnit>> ReadUnitAsync(byte deviceAddress);

        /// <summary>
        /// 发送操作称重指示器
        /// </summary>
        Task<BaseResponse> WriteCommandAsync(byte deviceAddress, ScaleCommand command);
    }

    /// <summary>
    /// 重量类型枚举
    /// </summary>
    public enum ScaleWeightType
    {
        /// <summary>
        /// 净重
        /// </summary>
        Net,

        /// <summary>
        /// 毛重
        /// </summary>
        Gross,

        /// <summary>
        /// 皮重
        /// </summary>
        Tare
    }

    /// <summary>
    /// 秤单位枚举
    /// </summary>
    public enum ScaleUnit
    {
        /// <summary>
        /// 未知
        /// </summary>
        Unknown,

        /// <summary>
        /// 千克
        /// </summary>
        Kg,

        /// <summary>
        /// 克
        /// </summary>
        G,

        /// <summary>
        /// 磅
        /// </summary>
        Lb,

        /// <summary>
        /// 盎司
        /// </summary>
        Oz,

        /// <summary>
        /// 计件
        /// </summary>
        Pcs
    }

    /// <summary>
    /// 秤命令枚举
    /// </summary>
    public enum ScaleCommand
    {
        /// <summary>
        /// 置零
        /// </summary>
        Zero,

        /// <summary>
        /// 去皮
        /// </summary>
        Tare,

        /// <summary>
        /// 切换单位
        /// </summary>
        SwitchUnit,

        /// <summary>
        /// 打印
        /// </summary>
        Print,

        /// <summary>
        /// 清除累计
        /// </summary>
        ClearAccumulate
    }
}
