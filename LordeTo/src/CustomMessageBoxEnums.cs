namespace LordeTo
{
    /// <summary>
    /// CustomMessageBox 的返回结果；None 表示窗口未经按钮、关闭按钮或 Esc 关闭（如 Alt+F4）
    /// </summary>
    public enum CustomMessageBoxResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }

    /// <summary>
    /// CustomMessageBox 的按钮组合
    /// </summary>
    public enum CustomMessageBoxButton
    {
        OK,
        OKCancel,
        YesNo
    }

    /// <summary>
    /// CustomMessageBox 的图标
    /// </summary>
    public enum CustomMessageBoxIcon
    {
        Information,
        Warning,
        Error,
        Question
    }
}
