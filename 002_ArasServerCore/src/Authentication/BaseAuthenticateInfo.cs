namespace Aras.Server.Core.Authentication
{
	internal class BaseAuthenticateInfo
	{
		protected string _userName = null;
		protected string _userPassword = null;
		
		/// <summary>
		/// No credentials: both properties return null.
		/// </summary>
		internal BaseAuthenticateInfo()
		{
		}

		internal BaseAuthenticateInfo(string userName, string userPassword)
		{
			_userName = userName;
			_userPassword = userPassword;
		}

		internal BaseAuthenticateInfo(string userName, string userPassword, string scope)
			: this(userName, userPassword)
		{
			Scope = scope;
		}

		/// <summary>
		/// The scopes the credentials were issued for, as one string; empty for plain logins.
		/// </summary>
		internal string Scope { get; }

		internal virtual string UserName
		{
			get
			{
				return _userName;
			}
		}

		/// <summary>
		/// BearerTokenAuthenticateInfo overrides this to look up the password on first read.
		/// </summary>
		internal virtual string UserPassword
		{
			get
			{
				return _userPassword;
			}
			set
			{
				_userPassword = value;
			}
		}
	}
}
