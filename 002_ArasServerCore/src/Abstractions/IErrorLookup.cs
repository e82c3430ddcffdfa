/*
 * Maps an error name, with no parameters, one to three parameters, or an array of them, to a
 * string.
 */
namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Used instead of CallWrapErrorSP
    /// </summary>
    public interface IErrorLookup
    {
        string Lookup(string name);
        string Lookup(string name, string par1);
        string Lookup(string name, string par1, string par2);
        string Lookup(string name, object par1, string par2, string par3);
        string Lookup(string name, object[] parameters);
    }
}
