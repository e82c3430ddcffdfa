/*
 * Lets the logged-on user replace their e-signature hash. The old hash sent in the request is
 * first checked by a stored procedure; on a match, the new hash is written to that user's User
 * item through ApplyItem. The action sent is "edit" when the User row has no lock holder and
 * "update" otherwise. A failed check returns a localized fault and writes nothing.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Data;
using System.Globalization;
using System.Security;
using System.Xml;

namespace Aras.Server.Core
{
    internal class UpdateUserESignature : IInternalMethod
    {
        private readonly IDatabase _db;
        private readonly IApplyItem _applyItem;
        private readonly IErrorLookup _errorLookup;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly ITokenProtectedFunctions _tokenProtectedFunctions;

        public UpdateUserESignature(
            IDatabase db,
            IApplyItem applyItem,
            IErrorLookup errorLookup,
            ILogonUserInfo logonUserInfo,
            ITokenProtectedFunctions tokenProtectedFunctions)
        {
            _db = db;
            _applyItem = applyItem;
            _errorLookup = errorLookup;
            _logonUserInfo = logonUserInfo;
            _tokenProtectedFunctions = tokenProtectedFunctions;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            InnovatorDatabase cn = _db.InnDatabase;
            string userId = _logonUserInfo.ArasUserId;
            // A missing oldHash element passes null to the check instead of failing here.
            XmlElement oldHash = (XmlElement)inDom.SelectSingleNode("//oldHash");
            if (!IsOldSignatureValid(userId, oldHash?.InnerText))
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("UpdateUserESignature_InvalidOldSignature"));
                return;
            }

            string action = "update";

            InnovatorDBCommandParameterCollection userIdParam = new InnovatorDBCommandParameterCollection();
            userIdParam.Add("@id", InnovatorDataType.string_, userId);
            // The query returns a row only when the user's record exists and LOCKED_BY_ID is NULL.
            // In that case the action becomes "edit".
            IInnovatorDataSet dsLockedByMe = cn.ExecuteSelectCommand(
                "SELECT [ID] FROM" + cn.GetTableName("User") + " WHERE [ID]=@id AND [LOCKED_BY_ID] IS NULL",
                userIdParam);
            if (!dsLockedByMe.Eof)
            {
                action = "edit";
            }

            XmlElement newHash = (XmlElement)inDom.SelectSingleNode("//newHash");
            // Escaping keeps characters such as < or & in the new hash from breaking the AML.
            // doGetItem='0' is set on the Item.
            string str = string.Format(
                CultureInfo.InvariantCulture,
                "<Item type='User' id='{0}' action='{1}' doGetItem='0'><esignature>{2}</esignature></Item>",
                userId,
                action,
                SecurityElement.Escape(newHash?.InnerText));
            XmlDocument itemDom = BaseXml.CreateNewXMLDocument();
            itemDom.LoadXml(str);
            _applyItem.ApplyItem(itemDom, outDom);
        }

        /// <summary>
        /// The stored procedure receives the function protection token, logonEnabled set to 1, the
        /// user id and the hash. Any returned row counts as a valid old signature.
        /// </summary>
        private bool IsOldSignatureValid(string userId, string oldHashValue)
        {
            InnovatorDatabase cn = _db.InnDatabase;
            var parameters = new InnovatorDBCommandParameterCollection
            {
                {"@accessToken", InnovatorDataType.string_, _tokenProtectedFunctions.FunctionProtectionToken},
                {"@logonEnabled", InnovatorDataType.boolean_, "1"},
                {"@userId", InnovatorDataType.string_, userId},
                {"@hashedESignature", InnovatorDataType.string_, oldHashValue}
            };
            var sqlProcedureName = cn.QuoteName("ValidateUserByUserIdAndHashedESignature");
            var result = false;
            using (InnovatorDBCommand dbCommand = cn.CreateCommand(sqlProcedureName, CommandType.StoredProcedure, parameters))
            {
                using (var dsUser = InnovatorDatabase.ExecuteSelectCommand(dbCommand))
                {
                    result = !dsUser.Eof;
                }
            }

            return result;
        }
    }
}
