/*
 * Declares id generation that returns strings, either one id or a batch sized by a long quantity.
 */
namespace Aras.Server.Core
{
    internal interface IGuidModule
    {
        string NewId();
        string GenerateNewGuidEx(long quantity);
    }
}
