using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

/// <summary>
/// A set of predefined methods to handle SecureMessage events.
/// It extends the common handler for item types.
/// </summary>
internal class ItemTypeSecureMessageInfoEvents : ItemTypeInfoEvents
{
    /// <summary>
    /// No handler is overridden, so SecureMessage items get only the common item type behaviour.
    /// </summary>
    internal ItemTypeSecureMessageInfoEvents(ItemTypeInfo itemTypeInfoModel)
        : base(itemTypeInfoModel)
    {
    }
}
