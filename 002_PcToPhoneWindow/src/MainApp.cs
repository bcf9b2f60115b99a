/*
 * Entry point: supplies "--show" when there are no arguments, so a bare launch opens the window,
 * then builds App and runs it.
 */
namespace PcToPhoneWindow
{
    public class MainApp
    {
        [System.STAThreadAttribute()]
        public static void Main(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                args = new string[] { "--show" };
            }
            if (args.Length >= 1)
            {
                App app = new PcToPhoneWindow.App(args);
                app.Run();
            }
        }
    }
}
