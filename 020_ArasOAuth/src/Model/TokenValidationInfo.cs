using System.Collections.Generic;

namespace Aras.OAuth.Model
{
    /// <summary>
    /// What a validated bearer token says: who it was issued to, for which database, how the user
    /// signed in and the scopes granted; Token is the raw access token itself.
    /// </summary>
    internal sealed class TokenValidationInfo
    {
        public TokenValidationInfo(string user, string database, string token, string authenticationType, IEnumerable<string> scopes)
        {
            User = user;
            Database = database;
            Token = token;
            AuthenticationType = authenticationType;
            Scopes = scopes;
        }

        public string User { get; }

        public string Database { get; }

        public string Token { get; }

        public string AuthenticationType { get; }

        public IEnumerable<string> Scopes { get; }
    }
}
