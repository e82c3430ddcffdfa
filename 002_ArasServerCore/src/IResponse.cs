/*
 * Declares emitting or returning a response, each given an untyped context object.
 */
namespace Aras.Server.Core
{
    internal interface IResponse
    {
        void EmitResponse(object context);

        object GetResponse(object context);
    }
}
