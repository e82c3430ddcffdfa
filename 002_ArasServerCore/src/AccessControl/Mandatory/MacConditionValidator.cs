/*
 * Checks a stored condition before it is accepted by combining the parser's messages with a walk
 * of the parsed tree. The walk verifies property types, the type compatibility of compared
 * operands and the format of literals. Comparison nodes are handled by operand pairing: property
 * with constant, constant with constant, and property with property. Environment attributes are
 * resolved by name and compared by type, and literals are parsed against the expected data type in
 * the invariant culture, or in the session time zone for dates. Bad input always ends up as a
 * localized message rather than an exception, except where a lookup or parser throws something
 * other than the handled types.
 */
using Aras.IOM;
using Aras.QueryBuilder;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal sealed class MacConditionValidator
    {
        private readonly MacConditionParser _parser;
        private readonly IQuery<FindEnvironmentAttributeByNameContext, EnvironmentAttributeInfo> _environmentAttributeByNameQuery;
        private readonly IQuery<Property, PropertyInfo> _propertyInfoByPropertyQuery;
        private readonly IErrorLookup _errorLookup;
        private readonly ISessionI18nProvider _sessionI18NProvider;

        public MacConditionValidator(MacConditionParser parser,
            IQuery<FindEnvironmentAttributeByNameContext, EnvironmentAttributeInfo> environmentAttributeByNameQuery,
            IQuery<Property, PropertyInfo> propertyInfoByPropertyQuery, IErrorLookup errorLookup, ISessionI18nProvider sessionI18NProvider)
        {
            _parser = parser;
            _environmentAttributeByNameQuery = environmentAttributeByNameQuery;
            _propertyInfoByPropertyQuery = propertyInfoByPropertyQuery;
            _errorLookup = errorLookup;
            _sessionI18NProvider = sessionI18NProvider;
        }

        /// <summary>
        /// An empty result means the condition passed every check.
        /// </summary>
        public IReadOnlyCollection<string> Validate(MacCondition condition)
        {
            var expression = _parser.Parse(condition, out var errors);
            // A null tree covers both an empty condition, giving an empty list, and a failed
            // parse, giving the caught exception's message; the type checks are skipped in both
            // cases.
            if(expression is null)
            {
                return errors.ToList();
            }

            // Parser messages come first and the visitor's follow, and the tree is type-checked
            // even when parser messages exist, so one call reports both kinds.
            return errors.Concat(ValidatePropertyTypes(expression)).ToList();
        }

        private IEnumerable<string> ValidatePropertyTypes(Expression expression)
        {
            // A new visitor is made for each call, so messages from separate validations never
            // mix.
            var expressionVisitor = new ValidateConstantFormatAndPropertyTypeVisitor(_environmentAttributeByNameQuery, _propertyInfoByPropertyQuery, _errorLookup, _sessionI18NProvider);
            expression.Accept(expressionVisitor);

            return expressionVisitor.CollectedErrors;
        }

        private sealed class ValidateConstantFormatAndPropertyTypeVisitor : ExpressionVisitorEmpty
        {
            private readonly List<string> _errors;
            private readonly IQuery<FindEnvironmentAttributeByNameContext, EnvironmentAttributeInfo> _environmentAttributeByNameQuery;
            private readonly IQuery<Property, PropertyInfo> _propertyInfoQuery;
            private readonly IErrorLookup _errorLookup;
            private readonly ISessionI18nProvider _sessionI18NProvider;

            /// <summary>
            /// Only properties of these types are accepted; string and foreign properties also get
            /// no literal format check, since ValidateConstantDataType has no case for them.
            /// </summary>
            private static readonly IReadOnlyCollection<InnovatorDataType> SupportedDataTypes = new List<InnovatorDataType>()
            {
                InnovatorDataType.string_,
                InnovatorDataType.integer_,
                InnovatorDataType.float_,
                InnovatorDataType.decimal_,
                InnovatorDataType.boolean_,
                InnovatorDataType.date_,
                InnovatorDataType.item_,
                InnovatorDataType.foreign_
            };

            public IReadOnlyCollection<string> CollectedErrors => _errors;

            public ValidateConstantFormatAndPropertyTypeVisitor(
                IQuery<FindEnvironmentAttributeByNameContext, EnvironmentAttributeInfo> environmentAttributeByNameQuery,
                IQuery<Property, PropertyInfo> propertyInfoQuery, IErrorLookup errorLookup, ISessionI18nProvider sessionI18NProvider)
            {
                _environmentAttributeByNameQuery = environmentAttributeByNameQuery;
                _propertyInfoQuery = propertyInfoQuery;
                _errors = new List<string>();
                _errorLookup = errorLookup;
                _sessionI18NProvider = sessionI18NProvider;
            }

            /// <summary>
            /// All six comparison forms share the same operand check, which depends on which
            /// operands are properties and which are constants.
            /// </summary>
            public override void Visit(EqualExpression expression)
            {
                ValidateConstantFormatAndPropertyDataType(expression);
            }

            public override void Visit(NotEqualExpression expression)
            {
                ValidateConstantFormatAndPropertyDataType(expression);
            }

            public override void Visit(GreaterExpression expression)
            {
                ValidateConstantFormatAndPropertyDataType(expression);
            }

            public override void Visit(GreaterOrEqualExpression expression)
            {
                ValidateConstantFormatAndPropertyDataType(expression);
            }

            public override void Visit(LessExpression expression)
            {
                ValidateConstantFormatAndPropertyDataType(expression);
            }

            public override void Visit(LessOrEqualExpression expression)
            {
                ValidateConstantFormatAndPropertyDataType(expression);
            }

            /// <summary>
            /// Constants that are environment attribute names are exempt; every other constant is
            /// scanned for embedded parameter tokens.
            /// </summary>
            public override void Visit(Constant constant)
            {
                if(!IsEnvironmentAttribute(constant))
                {
                    ValidateConstantNotMixedWithParameter(constant);
                }
            }

            public override void Visit(LikeExpression expression)
            {
                // no check needed for now
            }

            public override void Visit(Property property)
            {
                if(property is null)
                {
                    throw new ArgumentNullException(nameof(property));
                }

                // Each property the walk reaches is resolved through the injected property query;
                // its data type and federation flag decide whether it is allowed.
                var propertyInfo = ConvertToPropertyInfo(property);

                // A property of a type outside the list, or a federated property of any type, adds
                // one message; the federated message key wins whenever IsFederated is set, even if
                // the type is also unsupported.
                if(!SupportedDataTypes.Contains(propertyInfo.DataType) || propertyInfo.IsFederated)
                {
                    // The message names the owning query item by its alias.
                    var itemType = property.QueryItemProperty.QueryItem.Alias;
                    // The label is preferred, with a fallback to the internal name when the label
                    // is empty.
                    var violatedPropertyName = string.IsNullOrEmpty(propertyInfo.Label) ? propertyInfo.Name : propertyInfo.Label;
                    var violatedPropertyType = DataTypesConverter.InnDataTypesToString(propertyInfo.DataType);
                    var message = string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup(propertyInfo.IsFederated ? "mp_UnsupportedFederatedTypeProperty" : "mp_UnsupportedTypeProperty"), violatedPropertyName, itemType, violatedPropertyType);
                    _errors.Add(message);
                }
            }

            private void ValidateConstantFormatAndPropertyDataType(BinaryExpression expression)
            {
                // The as-casts classify each operand; an operand that is neither kind, such as a
                // nested expression, leaves both of its variables null.
                var leftProperty = expression.FirstOperand as Property;
                var leftConstant = expression.FirstOperand as Constant;
                var rightProperty = expression.SecondOperand as Property;
                var rightConstant = expression.SecondOperand as Constant;

                Property property;
                Constant constant;
                // A property-constant pair in either order is normalized into property and
                // constant, so the checks after the chain do not depend on operand order.
                if(leftProperty != null && rightConstant != null)
                {
                    property = leftProperty;
                    constant = rightConstant;
                }
                else if(leftConstant != null && rightProperty != null)
                {
                    property = rightProperty;
                    constant = leftConstant;
                }
                else if(leftConstant != null && rightConstant != null)
                {
                    // A side is resolved only if its raw value is an environment attribute name;
                    // the lookup name is that raw value without its first character.
                    var leftAttribute = IsEnvironmentAttribute(leftConstant) ? GetAttributeByName(leftConstant.RawValue.Substring(1)) : null;
                    var rightAttribute = IsEnvironmentAttribute(rightConstant) ? GetAttributeByName(rightConstant.RawValue.Substring(1)) : null;
                    // With two attributes only their types are compared; with one, the other
                    // constant is parse-checked as that attribute's type. With neither, or with
                    // names that resolve to nothing, no check is made.
                    if(leftAttribute != null && rightAttribute != null)
                    {
                        ValidateEnvironmentAttributeEnvironmentAttribute(leftAttribute, rightAttribute);
                    }
                    else if(leftAttribute != null)
                    {
                        ValidateConstantDataType(rightConstant, leftAttribute.Type);
                    }
                    else if(rightAttribute != null)
                    {
                        ValidateConstantDataType(leftConstant, rightAttribute.Type);
                    }
                    return;
                }
                else if(leftProperty != null && rightProperty != null)
                {
                    ValidatePropertyPropertyDataType(leftProperty, rightProperty);
                    return;
                }
                else
                {
                    return;
                }

                // An attribute reference is type-compared with the property, while a literal is
                // parse-checked against the property's data type.
                if(IsEnvironmentAttribute(constant))
                {
                    ValidateEnvironmentAttributeProperty(constant, property);
                }
                else
                {
                    ValidateConstantDataType(constant, GetDataType(property));
                }
            }

            private void ValidateConstantNotMixedWithParameter(Constant constant)
            {
                // The alternation tries "$$" first, so a doubled dollar is consumed as one match
                // and skipped. For example, "a$$b" gives only "$$" and passes, "cost $price" gives
                // "$price" and adds a message, and "$$$x" gives "$$" then "$x", adding one
                // message.
                var regex = new Regex(@"(\$\$)|(\$\w+)");
                foreach(Match match in regex.Matches(constant.RawValue))
                {
                    // Each remaining match adds its own message naming both the whole raw value
                    // and the offending token.
                    if(match.Value != "$$")
                    {
                        var message = string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_ConstantMixedWithParameter"), constant.RawValue, match.Value);
                        _errors.Add(message);
                    }
                }
            }

            private EnvironmentAttributeInfo GetAttributeByName(string environmentAttributeName)
            {
                // Callers treat a null result as an unknown attribute name.
                return _environmentAttributeByNameQuery.Ask(new FindEnvironmentAttributeByNameContext(environmentAttributeName));
            }

            private InnovatorDataType GetDataType(Property property)
            {
                return ConvertToPropertyInfo(property).DataType;
            }

            private PropertyInfo ConvertToPropertyInfo(Property property)
            {
                return _propertyInfoQuery.Ask(property);
            }

            private void ValidatePropertyPropertyDataType(Property leftProperty, Property rightProperty)
            {
                var leftPropertyInfo = ConvertToPropertyInfo(leftProperty);
                var rightPropertyInfo = ConvertToPropertyInfo(rightProperty);

                // The types must match exactly; an integer property compared with a float property
                // is reported even though both are numeric.
                if(leftPropertyInfo.DataType != rightPropertyInfo.DataType)
                {
                    _errors.Add(string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_IncompatiblePropertyDataType"), leftPropertyInfo.Name, DataTypesConverter.InnDataTypesToString(leftPropertyInfo.DataType),
                        DataTypesConverter.InnDataTypesToString(rightPropertyInfo.DataType), rightPropertyInfo.Name));
                }
            }

            private void ValidateEnvironmentAttributeProperty(Constant constant, Property property)
            {
                // The property's type is resolved before the attribute lookup on every call, even
                // when the attribute turns out not to exist.
                var propertyType = GetDataType(property);
                var environmentAttributeName = constant.RawValue.Substring(1);
                var environmentAttribute = GetAttributeByName(environmentAttributeName);

                if(environmentAttribute != null)
                {
                    // This is exact type equality with no conversion between related types, so an
                    // integer attribute against a decimal property is reported.
                    if(environmentAttribute.Type != propertyType)
                    {
                        _errors.Add(string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_EnvironmentIncompatibleDataType"),
                            environmentAttribute.Name, DataTypesConverter.InnDataTypesToString(environmentAttribute.Type), DataTypesConverter.InnDataTypesToString(propertyType),
                            property.QueryItemProperty.Name));
                    }
                }
                else
                {
                    // An unknown attribute is reported with the name that was looked up, that is,
                    // the raw value without its first character.
                    _errors.Add(string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_EnvironmentAttributeNotExist"), environmentAttributeName));
                }
            }

            private void ValidateEnvironmentAttributeEnvironmentAttribute(EnvironmentAttributeInfo leftAttribute, EnvironmentAttributeInfo rightAttribute)
            {
                // The message names the left attribute first and the right one last, with their
                // two type names in between.
                if(leftAttribute.Type != rightAttribute.Type)
                {
                    _errors.Add(string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_EnvironmentIncompatibleDataType"), leftAttribute.Name,
                        DataTypesConverter.InnDataTypesToString(leftAttribute.Type), DataTypesConverter.InnDataTypesToString(rightAttribute.Type), rightAttribute.Name));
                }
            }

            private void ValidateConstantDataType(Constant constant, InnovatorDataType expectedDataType)
            {
                // Format checks use the constant's Value, while environment attribute detection
                // elsewhere uses RawValue.
                var value = constant.Value;

                bool isValid;
                string samples;
                // Each case pairs a parse check with a sample shown in the message; types without
                // a case, such as string and foreign, accept any value.
                switch(expectedDataType)
                {
                    case InnovatorDataType.integer_:
                        isValid = IsValidInteger(value);
                        samples = "42";
                        break;

                    case InnovatorDataType.float_:
                        isValid = IsValidFloat(value);
                        samples = "36.6";
                        break;

                    case InnovatorDataType.decimal_:
                        isValid = IsValidDecimal(value);
                        samples = "109";
                        break;

                    case InnovatorDataType.boolean_:
                        isValid = IsValidBoolean(value);
                        samples = "\"0\" or \"1\"";
                        break;

                    case InnovatorDataType.date_:
                        isValid = IsValidDate(value, _sessionI18NProvider.GetSessionI18nContext());
                        samples = "2017-07-30 (\"yyyy-MM-dd\" or \"yyyy-MM-ddTHH:mm:ss\")";
                        break;

                    case InnovatorDataType.item_:
                        isValid = IsValidItem(value);
                        samples = "BCD23231C4EA4B029CF4A83EE0CBF3D7";
                        break;

                    default:
                        isValid = true;
                        samples = string.Empty;
                        break;
                }

                if(!isValid)
                {
                    var innovatorDataType = DataTypesConverter.InnDataTypesToString(expectedDataType);
                    // The message carries the rejected value, the expected type's name and the
                    // sample text.
                    var message = string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_IncompatibleFormat"),
                        value, innovatorDataType, samples);
                    _errors.Add(message);
                }
            }

            private static bool IsEnvironmentAttribute(Constant constant)
            {
                return EnvironmentAttributeInfo.IsValidName(constant.RawValue);
            }

            private static bool IsValidInteger(string value)
            {
                // NumberStyles.Number allows surrounding white space, a leading or trailing sign,
                // a decimal point and thousands separators but no exponent, so "1,000" and " -7 "
                // pass, "1e3" fails, and values outside the Int32 range fail.
                return int.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
            }

            private static bool IsValidFloat(string value)
            {
                // A parse that succeeds but yields infinity is still rejected; exponent notation
                // such as "3.4e38" already fails under NumberStyles.Number.
                return float.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result) && !float.IsInfinity(result);
            }

            private static bool IsValidDecimal(string value)
            {
                // Fails for values outside the decimal range as well as for malformed text.
                return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
            }

            private static bool IsValidBoolean(string value)
            {
                // Only the exact strings "0" and "1" are accepted, so "true", "yes" or " 1" all
                // fail.
                return string.Equals("0", value, StringComparison.OrdinalIgnoreCase) || string.Equals("1", value, StringComparison.OrdinalIgnoreCase);
            }

            private static bool IsValidDate(string value, ISessionI18nContext sessionI18NContext)
            {
                // The time zone comes from the session context, which is fetched anew for each
                // date constant checked.
                var timezone = sessionI18NContext.GetTimeZone();
                try
                {
                    I18NUtils.DateTimeConverter.ParseFromLocal(timezone, value);
                    return true;
                }
                catch(FormatException)
                {
                    return false;
                }
            }

            private static bool IsValidItem(string value)
            {
                // The check is left entirely to GuidModule.IsIdValid, with false as its second
                // argument.
                return GuidModule.IsIdValid(value, false);
            }
        }
    }
}
