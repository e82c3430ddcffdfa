/*
 * Declares licensing and user helpers: license key and type reads, a user lookup by name and
 * password as a data set, and an active user count against a given database. It also covers
 * setting user info, a validate-then-set variant that returns bool, and session variables as a
 * string-to-object map.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal interface IVariables
    {
        string GetFrameworkLicenseKey();
        Enums.LicenseType GetLicenseType();
        IInnovatorDataSet GetUserInfo(string userName, string password);
        int GetActiveUsersCount(IInnovatorDatabase innovatorDatabase);
        void SetUserInfo(string loginName, string password, string arasUserId, string authenticationType);
        bool ValidateAndSetUserInfo(string loginName, string password, string authenticationType);
        Dictionary<string, object> SessionVariables { get; }
        void GetCurrentUserId(XmlDocument responseDom);
   }
}
