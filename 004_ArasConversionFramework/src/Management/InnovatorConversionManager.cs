namespace Aras.ConversionFramework.Management
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using Aras.ConversionFramework.Models;
    using Aras.IOM;

    /// <summary>
    ///     Creates conversion tasks on the server: from a rule, copying the rule's event templates
    ///     (ConversionRuleEventTemplate) into the task's handlers, or for a file, by the rule the
    ///     request names or else by every rule of the file's type.
    /// </summary>
    public class InnovatorConversionManager
    {
        private readonly Innovator _innovator;

        public InnovatorConversionManager(IServerConnection serverConnection)
        {
            _innovator = new Innovator(serverConnection);
        }

        /// <summary>
        ///     Adds a task of the rule (got with levels 1) in state NotStarted; the initializer fills
        ///     the task before it is added. Returns the id of the new task.
        /// </summary>
        public string CreateConversionTask(ConversionRule rule, Action<ConversionTask> initializer)
        {
            Item task = _innovator.newItem("ConversionTask", "add");
            task.setProperty("rule_id", rule.ID);
            task.setProperty("status", "NotStarted");

            Item templates = rule.Item.getItemsByXPath("Relationships/Item[@type='ConversionRuleEventTemplate']");
            for (int i = 0, count = templates.getItemCount(); i < count; i++)
            {
                Item template = templates.getItemByIndex(i);
                Item handler = task.createRelationship("ConversionTaskEventHandler", "add");
                handler.setProperty("event_type", template.getProperty("event_type", string.Empty));
                handler.setProperty("user_data", template.getProperty("user_data", string.Empty));
            }

            initializer(new ConversionTask { Item = task });

            Item result = task.apply();
            ItemContext.AssertItem(result);
            return result.getID();
        }

        /// <summary>
        ///     Adds the tasks of the file: one of the rule in the request's rule_id, or one of each
        ///     rule of the file's type when the request names none. The request's file_type and
        ///     user_data go to each task. The request's file_id, where it gives one, names the file.
        /// </summary>
        public void ProcessRequest(string fileId, XmlDocument inDom)
        {
            var requestItem = (XmlElement)inDom.SelectSingleNode("//Item");
            string requestFileId = requestItem?.SelectSingleNode("file_id")?.InnerText;
            if (!string.IsNullOrEmpty(requestFileId))
            {
                fileId = requestFileId;
            }

            string ruleId = requestItem?.SelectSingleNode("rule_id")?.InnerText;
            string fileType = requestItem?.SelectSingleNode("file_type")?.InnerText;
            string userData = requestItem?.SelectSingleNode("user_data")?.InnerText;

            Item rules = _innovator.newItem("ConversionRule", "get");
            rules.setAttribute("levels", "1");
            if (!string.IsNullOrEmpty(ruleId))
            {
                rules.setID(ruleId);
            }
            else
            {
                Item file = _innovator.newItem("File", "get");
                file.setID(fileId);
                file.setAttribute("select", "file_type");
                file = file.apply();
                ItemContext.AssertItem(file);

                Item ruleFileTypes = _innovator.newItem("ConversionRuleFileType", "get");
                ruleFileTypes.setAttribute("select", "source_id");
                ruleFileTypes.setProperty("related_id", file.getProperty("file_type", string.Empty));
                ruleFileTypes = ruleFileTypes.apply();
                if (ruleFileTypes.isEmpty())
                {
                    return;
                }

                ItemContext.AssertItem(ruleFileTypes);
                var ruleIds = new List<string>();
                for (int i = 0, count = ruleFileTypes.getItemCount(); i < count; i++)
                {
                    ruleIds.Add(ruleFileTypes.getItemByIndex(i).getProperty("source_id", string.Empty));
                }

                rules.setAttribute("idlist", string.Join(",", ruleIds));
            }

            rules = rules.apply();
            if (rules.isEmpty())
            {
                return;
            }

            ItemContext.AssertItem(rules);
            for (int i = 0, count = rules.getItemCount(); i < count; i++)
            {
                var rule = new ConversionRule { Item = rules.getItemByIndex(i) };
                CreateConversionTask(rule, task =>
                {
                    task.FileID = fileId;
                    if (!string.IsNullOrEmpty(fileType))
                    {
                        task.Item.setProperty("file_type", fileType);
                    }

                    if (userData != null)
                    {
                        task.UserData = userData;
                    }
                });
            }
        }
    }
}
