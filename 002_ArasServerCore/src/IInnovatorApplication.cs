/*
 * Declares a string-keyed object store with removal and explicit Lock and Unlock calls.
 */
using System.Web;
using Aras.IOME;

namespace Aras.Server.Core
{
    internal interface IInnovatorApplication
    {
        void Lock();
        void Unlock();

        object this[string key] { get; set; }

        void Remove(string name);
    }
}
