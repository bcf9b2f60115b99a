// Stand-in for WPF's Application (PresentationFramework), used only by the tests on machines
// without the WPF runtime: the running application and its dispatcher.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        public Application()
        {
            Dispatcher = Dispatcher.CurrentDispatcher;
            Current = this;
        }

        public static Application Current { get; private set; }
    }
}
