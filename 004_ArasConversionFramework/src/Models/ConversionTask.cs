namespace Aras.ConversionFramework.Models
{
    using System.Collections.Generic;
    using Aras.ConversionFramework.Converter;
    using Aras.IOM;

    /// <summary>
    ///     A conversion task: the rule it follows, the file it converts, its user data and handlers;
    ///     OnConvertCompleted records the outcome on the task item.
    /// </summary>
    public class ConversionTask : ItemContext
    {
        public const string CompletedStatus = "Completed";
        public const string FailedStatus = "Failed";

        public ConversionTask()
            : base("ConversionTask")
        {
        }

        public string FileID
        {
            get { return GetProperty("file_id"); }
            set { Item.setProperty("file_id", value); }
        }

        public string UserData
        {
            get { return GetProperty("user_data"); }
            set { Item.setProperty("user_data", value); }
        }

        /// <summary>
        ///     The rule of the task: the rule item inside rule_id, or else the rule got by its id.
        /// </summary>
        public ConversionRule Rule
        {
            get
            {
                Item rule = Item.node.SelectSingleNode("rule_id/Item") != null ? Item.getPropertyItem("rule_id") : null;
                if (rule == null)
                {
                    rule = Item.getInnovator().newItem("ConversionRule", "get");
                    rule.setID(GetProperty("rule_id"));
                    rule.setAttribute("levels", "1");
                    rule = rule.apply();
                    AssertItem(rule);
                }

                return new ConversionRule { Item = rule };
            }
        }

        public IList<ConversionTaskEventHandler> ConversionTaskEventHandlers
        {
            get
            {
                var result = new List<ConversionTaskEventHandler>();
                Item handlers = Item.getItemsByXPath("Relationships/Item[@type='ConversionTaskEventHandler']");
                for (int i = 0, count = handlers.getItemCount(); i < count; i++)
                {
                    result.Add(new ConversionTaskEventHandler { Item = handlers.getItemByIndex(i) });
                }

                return result;
            }
        }

        /// <summary>
        ///     Writes the outcome to the task item: the status, the user data, a ConversionTaskResult
        ///     per file made and, on failure, a ConversionTaskHandlerError with the message.
        /// </summary>
        public void OnConvertCompleted(ConversionResult result)
        {
            Item update = Item.getInnovator().newItem(Type, "edit");
            update.setID(ID);
            update.setProperty("status", result.IsSucceeded ? CompletedStatus : FailedStatus);
            update.setProperty("user_data", UserData);
            foreach (FileConversionResult fileResult in result.FileResults)
            {
                Item taskResult = update.createRelationship("ConversionTaskResult", "add");
                taskResult.setProperty("file_id", fileResult.FileId);
                taskResult.setProperty("status", fileResult.Status);
            }

            if (!result.IsSucceeded)
            {
                Item error = update.createRelationship("ConversionTaskHandlerError", "add");
                error.setProperty("error_message", result.Exception.Message);
            }

            AssertItem(update.apply());
        }
    }
}
