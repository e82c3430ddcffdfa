using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// The logged-on user's own settings: the password and the working directory (the folder the
    /// client keeps the user's files in), both properties of the user's User item.
    /// </summary>
    internal class InnovatorUser : IInnovatorUser
    {
        private readonly IApplyItem _applyItem;
        private readonly IDatabase _database;
        private readonly ILogonUserInfo _logonUserInfo;

        public InnovatorUser(IApplyItem applyItem, IDatabase database, ILogonUserInfo logonUserInfo)
        {
            _applyItem = applyItem;
            _database = database;
            _logonUserInfo = logonUserInfo;
        }

        /// <summary>
        /// The request carries the new password in new_password (hashed by the client, as every
        /// password it sends); it becomes the password of the user's User item through an edit, so
        /// the item's own rules for passwords apply. Faults of the edit are the response.
        /// </summary>
        public void ChangeUserPassword(XmlDocument inDom, XmlDocument outDom)
        {
            string newPassword = inDom.SelectSingleNode("//new_password")?.InnerText;
            if (string.IsNullOrEmpty(newPassword))
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, "new_password is not specified.");
                return;
            }

            XmlDocument editDom = BaseXml.CreateNewXMLDocument();
            XmlElement item = editDom.CreateElement("Item");
            item.SetAttribute("type", "User");
            item.SetAttribute("action", "edit");
            item.SetAttribute("id", _logonUserInfo.ArasUserId);
            item.AppendChild(editDom.CreateElement("password")).InnerText = newPassword;
            editDom.AppendChild(item);

            _applyItem.ApplyItem(editDom, outDom);
        }

        /// <summary>
        /// The user's working directory as the text of Result (empty when none is set).
        /// </summary>
        public void GetUserWorkingDirectory(XmlDocument itemDom, XmlDocument responseDom)
        {
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, _logonUserInfo.ArasUserId }
            };
            var dataSet = _database.InnDatabase.ExecuteSelectCommand(
                "SELECT [WORKING_DIRECTORY] FROM " + _database.InnDatabase.GetTableName("User") + " WHERE [ID] = @id", parameters);
            string workingDirectory = dataSet.Eof ? null : dataSet.GetValue<string>("working_directory");

            Soap.MakeBordersImplementation(responseDom).InnerText = workingDirectory ?? string.Empty;
        }

        /// <summary>
        /// The request carries the folder in working_directory; an empty one clears the setting.
        /// </summary>
        public void SetUserWorkingDirectory(XmlDocument itemDom, XmlDocument responseDom)
        {
            string workingDirectory = itemDom.SelectSingleNode("//working_directory")?.InnerText;
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, _logonUserInfo.ArasUserId },
                { "@workingDirectory", InnovatorDataType.string_, string.IsNullOrEmpty(workingDirectory) ? null : workingDirectory }
            };
            _database.InnDatabase.ExecuteSQL(
                "UPDATE " + _database.InnDatabase.GetTableName("User") + " SET [WORKING_DIRECTORY] = @workingDirectory WHERE [ID] = @id", parameters);

            Soap.MakeBordersImplementation(responseDom);
        }
    }
}
