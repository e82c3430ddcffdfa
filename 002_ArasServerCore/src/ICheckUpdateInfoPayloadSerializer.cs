namespace Aras.Server.Core
{
    internal interface ICheckUpdateInfoPayloadSerializer
    {
        string Serialize(CheckUpdateInfoPayload payload);
    }
}
