using System.ServiceModel.Channels;

namespace Aras.IOM
{
    /// <summary>
    /// Puts the credentials of a connection on an outgoing HTTP request.
    /// </summary>
    public interface IAuthenticator
    {
        /// <summary>
        /// Adds the current credentials, getting them first when there are none yet.
        /// </summary>
        void PreAuthenticate(HttpRequestMessageProperty request);

        /// <summary>
        /// Gets new credentials (the old ones were refused) and adds them.
        /// </summary>
        void Authenticate(HttpRequestMessageProperty request);
    }
}
