namespace SyneZo.DataCollection
{
    /// <summary>
    /// The values are implicit: None 0, Odd 1, Even 2. Inserting or reordering members changes
    /// them.
    /// </summary>
    public enum Paritys
    {
        /// <summary>
        /// 无校验
        /// </summary>
        None,
        /// <summary>
        /// 奇校验
        /// </summary>
        Odd,
        /// <summary>
        /// 偶校验
        /// </summary>
        Even
    }
}
