using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Log of apply_update requests: the full request and response of each update, and brief
    /// lines for its start, success, skip or failure, per iteration where the update has
    /// iterations.
    /// </summary>
    internal interface IApplyUpdateLogger
    {
        void WriteInDomFullLog(XmlDocument inDom, string updateName);

        void WriteOutDomFullLog(XmlDocument outDom, string updateName);

        void WriteStartIterationsBriefLog(string updateName, string[] iterations);

        void WriteSuccessIterationBriefLog(string updateName, string iteration);

        void WriteSuccessBriefLog(string updateName);

        void WriteSkipBriefLog(string updateName, string iteration);

        void WriteFailureBriefLog(string updateName, string iteration);

        void WriteErrorLog(string message, string updateName);
    }
}
