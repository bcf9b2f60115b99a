/*
 * Declares the transfer steps: starting a package transfer, sending hello once connected (with a
 * retry flag), sending accept, reject or cancel packages, and handling an accepted file.
 */
using Communication.Model;

namespace Communication
{
    /// <summary>
    /// 增加的准备情况
    /// </summary>
    internal interface ITransContext 
    {
        void StartPackageTrans(TransferInfo trInfo);
        void SendHelloWhenConntected(ShareEndUser user, bool isretry);
        void SendAcceptPackage(TransferInfo trans);
        void SendRejectPackage(TransferInfo trans);
        void SendCancelPackage(TransferInfo trans);
        void OnMsgFileAccepted(Model.TransferInfo trinfo);
    }

}
