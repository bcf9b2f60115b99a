/*
 * Declares the connection and transfer API. It covers device discovery and connection with change
 * events, file sending with accept, cancel and reject of transfers, and phone commands such as
 * sending a key character or opening the async screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Communication.Model;

namespace Communication
{
   public  interface ICommunication
    {
        /// <summary>
        /// 设备列表改变事件
        /// 参数是true是新设备，false是移除
        /// </summary>
        event Action<ShareEndUser,bool> OnDeviceListChanged;

        event Action<string, ShareEndUser, EmUserUIState> OnDeviceConnectStatusChanged;

        event Action<TransferInfo> OnFileTransferStatusChanged;
        void Connect(ShareEndUser device, bool isRetry=false);
        void DisConnect(ShareEndUser device);

        /// <summary>
        /// EmDeviceState is a flags enum, so Bluetooth and Wi-Fi both available reads as 3. Error
        /// is 0, meaning neither bit is set.
        /// </summary>
        EmDeviceState DeviceState { get; }

        void ResetDevice();
        /// <summary>
        /// 获取设备列表
        /// </summary>
        /// <returns>返回设备列表</returns>
        ObservableCollection<ShareEndUser> GetDeviceList();
        
        ObservableCollection<TransferInfo> GetTransferList();

        /// <summary>
        /// 通过指定设备发送文件
        /// </summary>
        void SendFile(ShareEndUser device, PackageBase package);

        void DoAcceptTrans(TransferInfo tranInfo);
        void DoCancelTrans(TransferInfo tranInfo);
        void DoRejectTrans(TransferInfo tranInfo);


        event Action<TransferInfo> OnReceiveTransInfo;

        void Close();
        void ClearBlueList();

        //根据文件路径信息创建一个文件包
        PackageBase CreatePackageFrom(string file);
        /// <summary>
        /// The array overload builds a single package from several files.
        /// </summary>
        PackageBase CreatePackageFrom(string[] files);
        void SendKeyChar(ShareEndUser device, char c);
        void PhoneOpenAsyncScreen(ShareEndUser device, bool open);
        List<string> GetSupportPhoneList();
        //是否支持5G连接
        bool IsSupport5G();
    }
}
