/*
 * Generates the IsMemberOf test for a constant identity id. The id is checked, looked up in the
 * identity cache, and emitted as an escaped Unicode literal that is searched for inside the
 * @identity_list SQL parameter.
 */
using System;
using System.Globalization;
using System.Linq;
using Aras.QueryBuilder;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;
using MethodCallExpression = Aras.QueryBuilder.MethodCallExpression;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class CurrentUserIsMemberOfConstantCodeGenerator : IMethodCodeGenerator
    {
        public static MethodDefinition Definition { get; } =
            new(@"MacPolicy.CurrentUser.IsMemberOf", ConstantType.Instance);

        private readonly ICacheIdentity _cacheIdentity;
        private readonly IErrorLookup _errorLookup;

        public CurrentUserIsMemberOfConstantCodeGenerator(ICacheIdentity cacheIdentity, IErrorLookup errorLookup)
        {
            _cacheIdentity = cacheIdentity;
            _errorLookup = errorLookup;
        }

        public string Generate(MethodCallExpression expression, MethodGeneratorContext context)
        {
            // Single throws unless exactly one parameter is present, and the cast requires that
            // parameter to be a Constant.
            var identityId = ((Constant)expression.Parameters.Single()).Value;
            GuidModule.IsIdValid(identityId, true);
            var identityInfo = _cacheIdentity.GetIdentityInfo(CriteriaType.Id, identityId, false);
            // Team and system identities are refused with a looked-up message. An id missing from
            // the cache yields null here, which passes this check and still produces SQL.
            if (identityInfo?.IsTeam == true || identityInfo?.IsSystem == true)
            {
                var errorMessageFormat = _errorLookup.Lookup("mp_NotSupportedIsMemberOfIdentity");
                throw new InvalidOperationException(
                    string.Format(CultureInfo.InvariantCulture, errorMessageFormat, identityInfo.Name));
            }

            // EscapeString is applied because the id is embedded directly in the SQL text; the
            // binary collation makes the match case-sensitive.
            return FormattableString.Invariant(
                $"EXISTS(SELECT * FROM (SELECT CHARINDEX(N'{SqlQueryHelper.EscapeString(identityId)}' COLLATE Latin1_General_BIN2, @identity_list) AS ci) sci WHERE sci.ci > 0)");
        }
    }
}
