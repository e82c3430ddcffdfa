using System.Xml;
using Aras.IOM;

namespace Aras.FileExchange
{
    /// <summary>
    /// A file exchange provider: prepares the FileExchangeTxn item of an upload or a download,
    /// starts a prepared transaction and is told once all files of a transfer have been moved.
    /// </summary>
    public interface IFileExchangeService
    {
        Item SetupFileExchangeUpload(Item package, XmlDocument data);

        Item SetupFileExchangeDownload(XmlDocument data);

        void StartFileExchangeTxn(Item fileExchangeTxn);

        void AfterTransferAllNotification(Item request);
    }
}
