namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// interface for ErrorLookup module.
    /// </summary>
    internal interface IErrorLookup
    {
        /// <summary>
        /// The overloads take zero, one, two or three parameters for the message named by name.
        /// </summary>
        string Lookup(string name);
        string Lookup(string name, string par1);
        string Lookup(string name, string par1, string par2);
        /// <summary>
        /// The first parameter is an object, unlike the string overloads.
        /// </summary>
        string Lookup(string name, object par1, string par2, string par3);
        /// <summary>
        /// Lookup mapped to UserMessage table</summary>
        string Lookup(string name, object[] parameters);
    }
}
