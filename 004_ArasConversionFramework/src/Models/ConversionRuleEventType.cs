namespace Aras.ConversionFramework.Models
{
    /// <summary>
    ///     When a handler of a conversion rule runs (the event_type of a ConversionRuleEventHandler).
    /// </summary>
    public enum ConversionRuleEventType
    {
        /// <summary>
        ///     After a task of the rule is added.
        /// </summary>
        OnAfterConversionAdded
    }
}
