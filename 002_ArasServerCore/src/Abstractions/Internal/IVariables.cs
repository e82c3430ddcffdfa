/*
 * Session-level values: license key and type, user lookup and storage by login and password, a
 * mutable session variable dictionary, and writing the current user id into responseDom.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IVariables
    {
        string GetFrameworkLicenseKey();
        Enums.LicenseType GetLicenseType();

        IInnovatorDataSet GetUserInfo(string userName, string password);
        void SetUserInfo(string loginName, string password, string arasUserId, string authenticationType);
        bool ValidateAndSetUserInfo(string loginName, string password, string authenticationType);
        Dictionary<string, object> SessionVariables { get; }
        void GetCurrentUserId(XmlDocument responseDom);
    }
}
