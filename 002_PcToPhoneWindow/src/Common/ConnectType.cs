namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Marks the stages of connection timing: creation, hiding and showing.
    /// </summary>
    public enum ConnectType
    {
        /// <summary>
        /// 创建启动配对时间
        /// </summary>
        CreateTime,
        /// <summary>
        /// 到隐藏窗口时间
        /// </summary>
        HideTime,
        /// <summary>
        /// 到显示时间
        /// </summary>
        ShowTime
    }
}
