/*
 * Defines the expired password authentication fault, which also carries password validation data.
 * The internal constructor keeps the variables and a method description. ToSoapFault then
 * serializes them into the fault after the base content.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
	public class PasswordExpiredException : InnovatorServerAuthenticationException
	{
		private readonly VarInfo[] _variables;
		private readonly MyMethodInfo _methodInfo;

		internal PasswordExpiredException(PasswordHashAlgorithm passwordHashAlgorithm, VarInfo[] variables, MyMethodInfo methodInfo)
			: base(passwordHashAlgorithm, new XmlQualifiedName("Server.Authentication.PasswordIsExpired", "SOAP-ENV"), "Password is expired")
		{
			_variables = variables;
			_methodInfo = methodInfo;
		}

		public PasswordExpiredException()
		{
		}

		public PasswordExpiredException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public PasswordExpiredException(string message)
			: base(message)
		{
		}

		public override void ToSoapFault(XmlDocument faultDom)
		{
			// Writes the base content first; the validation info is then set on the fault as the
			// message named password_validation_info.
			base.ToSoapFault(faultDom);
			XmlDocument fragmentDom = BaseXml.CreateNewXMLDocument();
			string operationsXmlParams = string.Empty;
			// Appends each variable's AML in array order, then the method element. Either part is
			// skipped when null, and if both are null an empty string is set.
			if (_variables != null)
				foreach (VarInfo param in _variables)
					operationsXmlParams += param.ToAml(fragmentDom).OuterXml;
			if (_methodInfo != null)
				operationsXmlParams += _methodInfo.ToXmlElement(fragmentDom).OuterXml;
			Soap.SetMessage(faultDom, "password_validation_info", operationsXmlParams);
		}
	}
}
