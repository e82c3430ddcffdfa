namespace Aras.Server.Core
{
    /// <summary>
    /// Serializes the check-update payload.
    /// </summary>
    internal interface ICheckUpdateInfoPayloadSerializer
    {
        string Serialize(CheckUpdateInfoPayload payload);
    }
}
