namespace Aras.ConversionFramework.Models
{
    using System;

    /// <summary>
    ///     A handler of a conversion task (a ConversionTaskEventHandler relationship): its event type
    ///     and the data it is run with.
    /// </summary>
    public class ConversionTaskEventHandler : ItemContext
    {
        public ConversionTaskEventHandler()
            : base("ConversionTaskEventHandler")
        {
        }

        public ConversionTaskEventType EventType
        {
            get { return (ConversionTaskEventType)Enum.Parse(typeof(ConversionTaskEventType), GetProperty("event_type")); }
        }

        public string UserData
        {
            get { return GetProperty("user_data"); }
            set { Item.setProperty("user_data", value); }
        }
    }
}
