namespace Aras.Server.Core.ConfigSections
{
    /// <summary>
    /// Specifies how outgoing email is delivered.
    /// </summary>
    internal enum MailDeliveryMethod
    {
        /// <summary>
        /// Uses the system.net.mail.smtpClient code to route an email message.
        /// 
        /// This is the default delivery method.
        /// </summary>
        Network,

        /// <summary>
        /// Copies the email to the pickupDirectoryPath folder for processing by a Microsoft
        /// Internet Information Services (IIS) pickup directory.
        /// </summary>
        SpecifiedPickupDirectory,

        /// <summary>
        /// Copies the email to the folder specified by the C2BaseMail IIS metabase configuration setting.
        /// </summary>
        PickupDirectoryFromIis,

        /// <summary>
        /// Uses the MSGraph API.
        /// </summary>
        MicrosoftGraphApi
    }
}
