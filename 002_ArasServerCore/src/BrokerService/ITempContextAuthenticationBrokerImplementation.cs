// ReSharper disable once CheckNamespace
namespace Aras.Server.Core.BrokerService
{
    internal interface ITempContextAuthenticationBrokerImplementation
    {
        string GetFileDownloadToken(FileDownloadParameters param);
        void ValidateFileDownloadToken(string token, FileDownloadParameters param);
        /// <summary>
        /// Batch form of GetFileDownloadToken: it takes an array of parameter sets and returns an
        /// array of token strings.
        /// </summary>
        string[] GetFilesDownloadTokens(FileDownloadParameters[] fileDownloadParams);
        /// <summary>
        /// Both Promote variants take the same token and parameters as ValidateFileDownloadToken,
        /// but they return a string instead of nothing.
        /// </summary>
        string ValidateFileDownloadTokenAndPromote(string token, FileDownloadParameters param);
        string ValidateFileDownloadTokenAndPromoteAccessToken(string token, FileDownloadParameters param);
    }
}
