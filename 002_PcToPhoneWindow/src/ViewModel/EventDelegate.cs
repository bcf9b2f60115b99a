using System.Drawing;

namespace PcToPhoneWindow.ViewModel
{
    public delegate void ConnectWindow(bool isConnect);
    /// <summary>
    /// Both parameters have defaults, so a caller may invoke it with no arguments.
    /// </summary>
    public delegate void SizeChangeWindow(bool sizeChange = true, string size = "");
    public delegate void DoAnimationAgain(bool end);
    public delegate void UpdateSource();
    /// <summary>
    /// The point uses System.Drawing, not WPF coordinates.
    /// </summary>
    public delegate void ShowTrayMenu(Point p);
    public delegate void HotKeyClick();
}
