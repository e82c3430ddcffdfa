/*
 * Gives callers the error-text lookup by passing the name and any parameters unchanged to an
 * internal lookup of the same shape, returning its string as is. The five overloads differ only in
 * how many parameters they carry.
 */
namespace Aras.Server.Core
{
    using Aras.Server.Core.Abstractions;

    public class ErrorLookup : CCProxy, IErrorLookup
    {
        private readonly Abstractions.Internal.IErrorLookup _errorLookup;

        internal ErrorLookup(Abstractions.Internal.IErrorLookup errorLookup)
        {
            _errorLookup = errorLookup;
        }

        public string Lookup(string name)
        {
            return _errorLookup.Lookup(name);
        }

        public string Lookup(string name, string par1)
        {
            return _errorLookup.Lookup(name, par1);
        }

        public string Lookup(string name, string par1, string par2)
        {
            return _errorLookup.Lookup(name, par1, par2);
        }

        /// <summary>
        /// Unlike the other fixed-arity overloads, the first parameter here is typed as object.
        /// </summary>
        public string Lookup(string name, object par1, string par2, string par3)
        {
            return _errorLookup.Lookup(name, par1, par2, par3);
        }

        public string Lookup(string name, object[] parameters)
        {
            return _errorLookup.Lookup(name, parameters);
        }
    }
}
