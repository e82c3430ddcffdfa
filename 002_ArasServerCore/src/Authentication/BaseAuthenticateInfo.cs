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

		internal virtual string UserName
		{
			get
			{
				return _userName;
			}
		}

		/// <summary>
		/// BearerTokenAuthenticationInfo overrides this to look up the password on first read.
		/// </summary>
		internal virtual string UserPassword
		{
			get
			{
				return _userPassword;
			}
		}
	}
}
