namespace Aras.ConversionFramework.Models
{
    using System;
    using System.Globalization;
    using Aras.IOM;

    /// <summary>
    ///     A conversion rule: which converter type converts, how long a conversion may take, and the
    ///     server methods that run on the rule's events (its ConversionRuleEventHandler relationships,
    ///     read from an item got with levels 1).
    /// </summary>
    public class ConversionRule : ItemContext
    {
        private const string EventHandlerXPath = "Relationships/Item[@type='ConversionRuleEventHandler' and event_type='{0}']";

        public ConversionRule()
            : base("ConversionRule")
        {
        }

        /// <summary>
        ///     The time a conversion of the rule may take, in minutes.
        /// </summary>
        public int Timeout
        {
            get { return int.Parse(GetProperty("timeout"), CultureInfo.InvariantCulture); }
        }

        public ConverterType ConverterType
        {
            get
            {
                Item converterType = Item.getPropertyItem("converter_type");
                if (converterType == null || string.IsNullOrEmpty(converterType.getProperty("name")))
                {
                    converterType = Item.getInnovator().newItem("ConverterType", "get");
                    converterType.setID(GetProperty("converter_type"));
                    converterType.setAttribute("select", "name");
                    converterType = converterType.apply();
                    AssertItem(converterType);
                }

                return new ConverterType { Item = converterType };
            }
        }

        /// <summary>
        ///     Runs the rule's handlers of the event, in order, each as an action on a copy of the
        ///     target item. Stops and returns false as soon as onResult returns false for a result.
        /// </summary>
        public bool ExecuteEventHandlers(ConversionRuleEventType eventType, Item target, Func<Item, bool> onResult)
        {
            Item handlers = Item.getItemsByXPath(string.Format(CultureInfo.InvariantCulture, EventHandlerXPath, eventType));
            for (int i = 0, count = handlers.getItemCount(); i < count; i++)
            {
                Item handler = handlers.getItemByIndex(i);
                Item method = handler.getRelatedItem();
                string methodName = method != null
                    ? method.getProperty("name", string.Empty)
                    : handler.getPropertyAttribute("related_id", "keyed_name", string.Empty);

                Item call = target.getInnovator().newItem();
                call.loadAML(target.node.OuterXml);
                call.setAction(methodName);
                if (!onResult(call.apply()))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
