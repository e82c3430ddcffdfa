/*
 * Returns the messages of one forum message group, identified by the request id. Main loads the
 * request into an inner Item subclass, and methodCode then reads the group and builds its query
 * AML. The AML is either generated for a user-messages group or taken from the group's stored aml.
 * Any request filter is merged into the query and the query is run. Messages whose only visibility
 * filter is a UserMention are removed. The user's private message group is then merged in, with
 * its mentioned messages re-fetched through an empty-classification visibility filter.
 */
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Globalization;
using System.Security;
using System.Xml;

namespace Aras.Server.Core
{
	internal class GetFMGMessages : IInternalMethod
	{
		readonly ItemMethod _itemMethod;
		readonly IErrorLookup _errorLookup;

		public GetFMGMessages(
			IDatabase database,
			IErrorLookup errorLookup,
			IServerConnection serverConnection,
			IXmlValidatorFactory xmlValidatorFactory)
		{
			// ApplyFMGAml runs the action validator on every query before applying it, and
			// GetFMGAml runs the request validator only on stored AML text.
			_itemMethod = new ItemMethod(serverConnection, database, errorLookup)
			{
				ItemActionAnalysisRequestXmlValidator =
					xmlValidatorFactory.CreateActionRequestXmlValidator(string.Empty, "get"),
				ItemAnalysisRequestXmlValidator = xmlValidatorFactory.CreateRequestXmlValidator()
			};

			_errorLookup = errorLookup;
		}

		/// <summary>
		/// The inner item takes the whole request item as its own AML, so getID and getPropertyItem
		/// in methodCode read the caller's id and filter.
		/// </summary>
		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			var requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
			_itemMethod.loadAML(requestItem.OuterXml);
			var result = _itemMethod.methodCode();
			Aras.Net.XmlHelper.LoadXml(outDom, result.dom.OuterXml);
		}
		private class ItemMethod : Item
		{
			readonly IDatabase _database;
			readonly IErrorLookup _errorLookup;

			public IRequestXmlValidator ItemActionAnalysisRequestXmlValidator { get; set; }
			public IRequestXmlValidator ItemAnalysisRequestXmlValidator { get; set; }

			public ItemMethod(IServerConnection arg, IDatabase database, IErrorLookup errorLookup) : base(arg)
			{
				_database = database;
				_errorLookup = errorLookup;
			}
			/// <summary>
			/// Steps run in a fixed order: the group must load without error before its AML is
			/// built, and the filter is appended before the query is applied. Mentioned messages
			/// are stripped from the group result before private messages are added, so mentions
			/// come back only through AddMentionedMessagesToPrivateMessages.
			/// </summary>
			public Item methodCode()
			{
				var idOfFMG = getID();
				if (string.IsNullOrEmpty(idOfFMG))
				{
					throw new Exception(_errorLookup.Lookup("SSVC_GetMessagesForFMGIdNotSet"));
				}

				var fmg = GetFMG(idOfFMG);
				if (fmg.isError())
				{
					// The lookup text is used as a format string, and the group's error text fills
					// its placeholder.
					throw new Exception(string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("SSVC_GetMessagesForFMG"), fmg.getErrorString()));
				}
				var fmgAml = GetFMGAml(fmg, _errorLookup);

				var filter = getPropertyItem("filter");
				if (filter != null)
				{
					fmgAml = MergeRequestItems(fmgAml, filter);
				}

				var userMessages = ApplyFMGAml(fmgAml);
				userMessages = RemoveMentionedMessages(userMessages);
				// Private messages are looked up for the group's user_criteria_id, not for the
				// caller.
				var userId = fmg.getProperty("user_criteria_id");
				userMessages = AddPrivateMessages(userId, _errorLookup, filter, userMessages);

				return userMessages;
			}

			/// <summary>
			/// Appends to source each item of toAdd whose id was not already in source when the
			/// call began, and returns source itself. For example, source {A, B} and toAdd {B, C}
			/// give {A, B, C}.
			/// </summary>
			private static Item MergeLists(Item source, Item toAdd)
			{
				var ids = new System.Collections.Generic.List<string>();
				for (int i = 0; i < source.getItemCount(); ++i)
				{
					var item = source.getItemByIndex(i);
					ids.Add(item.getID());
				}
				for (var i = 0; i < toAdd.getItemCount(); ++i)
				{
					var item = toAdd.getItemByIndex(i);
					if (!ids.Contains(item.getID()))
					{
						source.appendItem(item);
					}
				}
				return source;
			}

			/// <summary>
			/// GetMentionedIndexes returns indexes from highest to lowest, so removing one item
			/// never shifts the index of an item still waiting to be removed. When only one item is
			/// left, it cannot be removed from the list, so the whole result is replaced by an
			/// empty one.
			/// </summary>
			private Item RemoveMentionedMessages(Item fmgAml)
			{
				var indexes = GetMentionedIndexes(fmgAml);
				foreach (var index in indexes)
				{
					var mentionedMessage = fmgAml.getItemByIndex(index);
					if (fmgAml.getItemCount() > 1)
					{
						fmgAml.removeItem(mentionedMessage);
					}
					else
					{
						fmgAml = getInnovator().newResult(string.Empty);
					}
				}
				return fmgAml;
			}

			/// <summary>
			/// If the user's private group cannot be read (an error item), fmgAml is returned
			/// unchanged. Otherwise the private group's AML gets the same filter, and its mentioned
			/// messages are removed while their ids are kept. The rest is merged into fmgAml, or
			/// replaces it when fmgAml is empty. The kept mention ids are then re-fetched and
			/// merged.
			/// </summary>
			private Item AddPrivateMessages(
				string userID,
				IErrorLookup errorLookup,
				Item filter,
				Item fmgAml)
			{
				var privateMessages = GetPrivateMessages(userID);
				if (!privateMessages.isError())
				{
					var privateMessagesAml = GetFMGAml(
						privateMessages,
						errorLookup
					);

					if (filter != null)
					{
						privateMessagesAml = MergeRequestItems(privateMessagesAml, filter);
					}
					var privateUserMessages = ApplyFMGAml(privateMessagesAml);
					var mentionedMessages = new System.Collections.Generic.List<string>();
					if (!privateUserMessages.isNew())
					{
						var indexes = GetMentionedIndexes(privateUserMessages);
						foreach (var index in indexes)
						{
							var mentionedMessage = privateUserMessages.getItemByIndex(index);
							mentionedMessages.Add(mentionedMessage.getID());
							if (privateUserMessages.getItemCount() > 1)
							{
								privateUserMessages.removeItem(mentionedMessage);
							}
							else
							{
								privateUserMessages = getInnovator().newResult(string.Empty);
							}
						}

						// An empty result has no items to merge into, so the private list takes
						// its place instead.
						if (string.IsNullOrEmpty(fmgAml.getResult()))
						{
							fmgAml = privateUserMessages;
						}
						else
						{
							fmgAml = MergeLists(fmgAml, privateUserMessages);
						}

						fmgAml = AddMentionedMessagesToPrivateMessages(mentionedMessages, fmgAml);
					}
				}
				return fmgAml;
			}

			/// <summary>
			/// A message counts as mentioned only when it has exactly one
			/// SecureMessageVisibilityFilter relationship and that filter's classification is
			/// exactly "UserMention" (ordinal, case-sensitive). The scan runs from last to first,
			/// so for five items with mentions at 1 and 3 the list is [3, 1].
			/// </summary>
			private static System.Collections.Generic.List<int> GetMentionedIndexes(Item userMessages)
			{
				var res = new System.Collections.Generic.List<int>();
				for (int i = userMessages.getItemCount() - 1; i >= 0; i--)
				{
					var userMessage = userMessages.getItemByIndex(i);
					var visibilityLevel = userMessage.getRelationships("SecureMessageVisibilityFilter");
					if (visibilityLevel.getItemCount() == 1 &&
						string.Equals(visibilityLevel.getItemByIndex(0).getProperty("classification"), "UserMention", StringComparison.Ordinal))
					{
						res.Add(i);
					}
				}
				return res;
			}


			private Item AddMentionedMessagesToPrivateMessages(
				System.Collections.Generic.List<string> mentionedMessages,
				Item fmgAml)
			{
				// Each mentioned id is queried again on its own, with the same select list as the
				// generated user-messages query. The query asks for a visibility filter with
				// is_creator 0 and a null classification, so a message comes back only if it also
				// has such a filter.
				foreach (var mentionedMessage in mentionedMessages)
				{
					var filterVisiblityLevel = newItem("SecureMessage", "get");
					filterVisiblityLevel.setAttribute("select", "id,thread_id,disabled_on,disabled_by_id,created_on,created_on_tick,created_by_id(login_name),comments,classification,item_major_rev,item_version,item_state,item_keyed_name,item_type_id,item_type_name,item_id,item_config_id,modified_on");
					filterVisiblityLevel.setID(mentionedMessage);

					var emptyVisibilityFilter = newItem("SecureMessageVisibilityFilter");
					emptyVisibilityFilter.setProperty("is_creator", "0");
					emptyVisibilityFilter.setProperty("classification", string.Empty);
					emptyVisibilityFilter.setPropertyAttribute(
						"classification",
						"condition",
						"is null"
					);
					// related_expand 0 keeps the relationship's related item from being expanded
					// in the result.
					emptyVisibilityFilter.setAttribute("related_expand", "0");
					filterVisiblityLevel.addRelationship(emptyVisibilityFilter);
					var resultMentioned = ApplyFMGAml(filterVisiblityLevel);
					if (resultMentioned.getItemCount() > 0)
					{
						if (string.IsNullOrEmpty(fmgAml.getResult()))
						{
							fmgAml = resultMentioned;
						}
						else
						{
							fmgAml = MergeLists(
								fmgAml,
								resultMentioned
							);
						}
					}
				}
				return fmgAml;
			}

			/// <summary>
			/// Any exception, whether from validation or from apply, becomes an empty result
			/// instead of failing the whole request.
			/// </summary>
			private Item ApplyFMGAml(Item aml)
			{
				try
				{
					ItemActionAnalysisRequestXmlValidator.Validate(aml.dom);
					return aml.apply();
				}
				catch
				{
					return getInnovator().newResult(string.Empty);
				}
			}

			/// <summary>
			/// Deep-copies every child of the filter item, usually property conditions, into the
			/// request item so they act as extra criteria. For example, a filter holding
			/// &lt;classification&gt;X&lt;/classification&gt; adds that condition to the query.
			/// ImportNode is needed because the filter nodes belong to another XmlDocument.
			/// </summary>
			private static Item MergeRequestItems(Item aml, Item filter)
			{
				var requestItem = aml.node;
				var filterNodes = filter.node.ChildNodes;
				foreach (XmlNode filterNode in filterNodes)
				{
					var clonedNode = aml.dom.ImportNode(filterNode, true);
					requestItem.AppendChild(clonedNode);
				}
				return aml;
			}
			private Item GetFMGAml(Item fmg, IErrorLookup errorLookup)
			{
				var aml = newItem(string.Empty, string.Empty);
				string amlString;
				// The group_type comparison ignores case, so "UserMessages" and "USERMESSAGES"
				// both take the generated branch. Generated AML skips the request validator, while
				// stored AML must be non-empty and must pass it.
				if (fmg.getProperty("group_type").ToUpperInvariant() == "USERMESSAGES")
				{
					var userId = fmg.getProperty("user_criteria_id");
					amlString = GetAmlForCreatedAndFlaggedMessagesByUser(userId);
				}
				else
				{
					amlString = fmg.getProperty("aml");
					if (string.IsNullOrEmpty(amlString))
					{
						throw new Exception(errorLookup.Lookup("SSVC_GetMessagesForFMGAmlIsEmpty"));
					}

					var amlDocument = XML.CreateNewXMLDocument(amlString);
					ItemAnalysisRequestXmlValidator.Validate(amlDocument);
				}

				aml.loadAML(amlString);
				return aml;
			}

			/// <summary>
			/// The where clause selects non-History (or unclassified) messages that the user
			/// created or flagged, plus History messages only when the user flagged them. The whole
			/// clause is XML-escaped because it is placed inside the where attribute, and the user
			/// id is passed through the database's QuoteValue before insertion.
			/// </summary>
			private string GetAmlForCreatedAndFlaggedMessagesByUser(string userId)
			{
				var innovator = _database.InnDatabase;

				var innovatorWhere = SecurityElement.Escape(string.Format(CultureInfo.InvariantCulture,
				@"
[SECUREMESSAGE].[ID] IN (
	SELECT		
		ssm.[ID]
	FROM
		innovator.{0} ssm
	WHERE
		(ssm.[CLASSIFICATION] <> 'History' OR ssm.[CLASSIFICATION] IS NULL)
		AND (
			ssm.[CREATED_BY_ID] = '{1}'
			OR
			EXISTS (
				SELECT
					[SOURCE_ID]
				FROM
					innovator.{2} f
				WHERE
					f.[SOURCE_ID] = ssm.[ID]
					AND
					f.[FLAGGED_BY_ID] = '{1}'
			)
		)
	UNION
	SELECT
		hsm.[ID]
	FROM
		innovator.{0} hsm
	WHERE
		hsm.[CLASSIFICATION] = 'History'
		AND
		EXISTS (
			SELECT
				[SOURCE_ID]
			FROM
				innovator.{2} f
			WHERE
				f.[SOURCE_ID] = hsm.[ID]
				AND
				f.[FLAGGED_BY_ID] = '{1}'
		)
)",
				innovator.GetTableName("SecureMessage"),
				SecurityElement.Escape(innovator.QuoteValue(userId)),
				innovator.GetTableName("SecureMessageFlaggedBy")
				));

				return
				string.Format(CultureInfo.InvariantCulture,
@"<Item type=""SecureMessage""
select='id,thread_id,disabled_on,disabled_by_id,created_on,created_on_tick,created_by_id(login_name),comments,classification,item_major_rev,item_version,item_state,item_keyed_name,item_type_id,item_type_name,item_id,item_config_id,modified_on'
action=""get""
where=""{0}"">
	<disabled_by_id condition=""is null""/>
</Item>",
					innovatorWhere);
			}

			/// <summary>
			/// Finds the user's UserPrivateMessages forum message group; the caller treats an error
			/// result as having no private messages.
			/// </summary>
			private Item GetPrivateMessages(string userID)
			{
				var getPrivateFMG = newItem("ForumMessageGroup", "get");
				getPrivateFMG.setProperty("user_criteria_id", userID);
				getPrivateFMG.setProperty("group_type", "UserPrivateMessages");
				return getPrivateFMG.apply();
			}

			private Item GetFMG(string id)
			{
				var fmg = newItem("ForumMessageGroup", "get");
				fmg.setID(id);
				return fmg.apply();
			}
		}
	}
}
