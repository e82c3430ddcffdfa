namespace Aras.Server.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using Aras.Server.Core.Abstractions.Internal;

    /// <summary>
    /// Item ids: 32 letters or digits, kept upper-case. Ids compare ignoring case. An id list is
    /// comma-separated; it is standard when every id in it is valid, which is what lets it be
    /// passed to GenerateTableOfIDs as one parameter.
    /// </summary>
    internal sealed class GuidModuleInternal : IGuidModule
    {
        private const int IdLength = 32;

        internal static IEqualityComparer<string> EqualityComparer { get; } = StringComparer.OrdinalIgnoreCase;

        public string NewId()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        /// <summary>
        /// The new ids joined with commas, like an idlist. A quantity of 0 gives an empty string.
        /// </summary>
        public string GenerateNewGuidEx(long quantity)
        {
            var ids = new StringBuilder();
            for (long i = 0; i < quantity; i++)
            {
                if (i > 0)
                {
                    ids.Append(',');
                }
                ids.Append(NewId());
            }
            return ids.ToString();
        }

        /// <summary>
        /// The MD5 hash of the salt and the parts (each followed by a separator), as an id.
        /// </summary>
        public string CalculateDeterministicId(IEnumerable<string> parts, string salt = "")
        {
            if (parts == null)
            {
                throw new ArgumentNullException(nameof(parts));
            }

            var text = new StringBuilder(salt ?? string.Empty);
            foreach (string part in parts)
            {
                text.Append(part).Append('|');
            }
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(text.ToString()));
            return Convert.ToHexString(hash);
        }

        internal static bool IsIdValid(string itemId, bool doThrowException)
        {
            bool valid = itemId != null && itemId.Length == IdLength && itemId.All(char.IsAsciiLetterOrDigit);
            if (!valid && doThrowException)
            {
                throw new InnovatorServerException(string.Format(CultureInfo.InvariantCulture, "The id '{0}' is not valid.", itemId));
            }
            return valid;
        }

        /// <summary>
        /// The id trimmed and upper-cased; null (or the exception of IsIdValid) when it is not
        /// valid.
        /// </summary>
        internal static string GetValidId(string id, bool doThrowException)
        {
            string validId = id?.Trim().ToUpperInvariant();
            return IsIdValid(validId, doThrowException) ? validId : null;
        }

        /// <summary>
        /// True when the list holds ids only; each item is then rewritten in its valid form.
        /// </summary>
        internal static bool IsIdListStandard(IList<string> idList)
        {
            if (idList == null || idList.Count == 0)
            {
                return false;
            }

            var validIds = new string[idList.Count];
            for (int i = 0; i < idList.Count; i++)
            {
                validIds[i] = GetValidId(idList[i], false);
                if (validIds[i] == null)
                {
                    return false;
                }
            }

            // An array reports itself read-only as a collection, yet its items can be set.
            if (idList is Array || !idList.IsReadOnly)
            {
                for (int i = 0; i < validIds.Length; i++)
                {
                    idList[i] = validIds[i];
                }
            }
            return true;
        }

        internal static IEnumerable<string> GetValidIdListAsIEnumerable(string idList, bool doThrowException)
        {
            var validIds = new List<string>();
            foreach (string id in (idList ?? string.Empty).Split(','))
            {
                string validId = GetValidId(id, doThrowException);
                if (validId == null)
                {
                    return null;
                }
                validIds.Add(validId);
            }
            return validIds;
        }

        /// <summary>
        /// The valid ids joined with commas; null when one of them is not valid.
        /// </summary>
        internal static string GetValidIdList(string idList, bool doThrowException)
        {
            IEnumerable<string> validIds = GetValidIdListAsIEnumerable(idList, doThrowException);
            return validIds == null ? null : string.Join(",", validIds);
        }

        /// <summary>
        /// The one id of a one-id list, in its valid form; throws when the list holds another
        /// count or the id is not valid.
        /// </summary>
        internal static string GetSingleIdFromIdList(IList<string> idList)
        {
            if (idList == null || idList.Count != 1)
            {
                throw new ArgumentException("The id list must hold exactly one id.", nameof(idList));
            }
            return GetValidId(idList[0], true);
        }
    }
}
