/*
 * Test panel for the communication layer: it keeps the last incoming transfer request, accepts it
 * on demand, and has buttons to connect to, or send a file to, the device selected in lsDevices.
 * The popup pop1 holds these controls and is toggled or closed by buttons.
 */
using Communication;
using Communication.Model;
using PcToPhoneWindow.View;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// TestCase.xaml 的交互逻辑
    /// </summary>
    public partial class TestCase : UserControl
    {
        /// <summary>
        /// Set by each incoming request, overwriting the previous one; null until the first request
        /// arrives.
        /// </summary>
        private TransferInfo lastInfo;
        public TestCase()
        {
            InitializeComponent();

            this.Loaded += TestCase_Loaded;
            this.Unloaded += TestCase_Unloaded;
        }

        private void TestCase_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribes on every Loaded; Unloaded removes the handler again, so the shared
            // instance holds one at a time.
            CommunicationLayer.Instance.OnReceiveTransInfo += Instance_OnReceiveTransInfo;
        }

        private void TestCase_Unloaded(object sender, RoutedEventArgs e)
        {
            CommunicationLayer.Instance.OnReceiveTransInfo -= Instance_OnReceiveTransInfo;
        }

        private void Instance_OnReceiveTransInfo(TransferInfo transferInfo)
        {
            lastInfo = transferInfo;
            MessageBox.Show("收到文件请求");
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // StaysOpen keeps the popup open when the user clicks outside it, so only these
            // buttons close it.
            pop1.StaysOpen = true;
            pop1.IsOpen = !pop1.IsOpen;
        }

        private void Test1_Click(object sender, RoutedEventArgs e)
        {
            // Passes the last stored request, which is null if none has arrived yet.
            CommunicationLayer.Instance.DoAcceptTrans(lastInfo);
        }

        private void BtnTestBlueConn_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves two buttons, told apart by their XAML names.
            if ((sender as Button).Name == "btnTestBlueConn")
            {
                CommunicationLayer.Instance.GetDeviceList();

                var endUser = this.lsDevices.SelectEndUser;
                if (endUser == null)
                    return;
                // Only a device in the None UI state is connected; any other state returns without
                // action.
                if (endUser.UserState != EmUserUIState.None)
                    return;
                CommunicationLayer.Instance.Connect(endUser, false);
            }
            else if ((sender as Button).Name == "btnTestTrans")
            {
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                // Cancelling the file dialog stops here, before any package is built.
                if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                var package = CommunicationLayer.Instance.CreatePackageFrom(openFileDialog.FileName);

                var endUser = this.lsDevices.SelectEndUser;


                CommunicationLayer.Instance.SendFile(endUser, package);


            }


        }

        private void Btnclose_Click(object sender, RoutedEventArgs e)
        {
            this.pop1.IsOpen = false;
        }
    }
}
