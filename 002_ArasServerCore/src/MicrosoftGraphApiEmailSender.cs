/*
 * Sends a System.Net.Mail message through Microsoft Graph. The message is mapped to a Graph
 * Message, a client is taken from the provider, and sendMail is posted as the sender's address,
 * blocking until the call completes.
 */
using System.Net.Mail;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Graph;
using Microsoft.Graph.Models;

namespace Aras.Server.Core
{
    internal class MicrosoftGraphApiEmailSender : IEmailSender
    {
        private readonly IMicrosoftGraphServiceClientProvider _graphServiceClientProvider;

        public MicrosoftGraphApiEmailSender(
            IMicrosoftGraphServiceClientProvider graphServiceClientProvider)
        {
            _graphServiceClientProvider = graphServiceClientProvider;
        }

        /// <summary>
        /// When ignoreServiceException is set, a ServiceException is swallowed and the message
        /// counts as handled; other exceptions propagate.
        /// </summary>
        public void SetupAndSend(MailMessage msg, bool ignoreServiceException)
        {
            Message graphApiMessage = MicrosoftGraphApiMessageMapper.ToGraphApiMessage(msg);

            GraphServiceClient client = _graphServiceClientProvider.GetClient();

            try
            {
                client
                    .Users[msg.From.Address]
                    .SendMail
                    .PostAsync(new Microsoft.Graph.Users.Item.SendMail.SendMailPostRequestBody { Message = graphApiMessage })
                    .Wait();
            }
            catch (ServiceException) when (ignoreServiceException)
            {
            }
        }
    }
}
