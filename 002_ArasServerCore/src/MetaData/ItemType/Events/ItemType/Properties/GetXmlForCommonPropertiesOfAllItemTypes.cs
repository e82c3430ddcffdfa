/*
 * Builds, as one XML string, the add requests for the system properties that every item type
 * carries, and exposes that builder as a mediator action with a string result. The record carries
 * the inputs. Its handler looks up five referenced item types by name through the item type cache,
 * decides whether keyed_name is indexed, and fills a fixed template of twenty-three Property
 * items. The result is a bare sequence of Item elements with no root that uses an i18n prefix on
 * labels, so a caller must wrap it in an element declaring that prefix before it can be parsed.
 */
using System.Globalization;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType.Properties
{
    /// <summary>
    /// Input for the builder. ItemTypeId becomes the data source of the id and config_id
    /// properties, and DefaultLanguageCode becomes the xml:lang of every label. The relationship
    /// flag and ImplementationType together decide only whether keyed_name is indexed. As a record
    /// it compares by value, so two requests with the same four values are equal.
    /// </summary>
    internal sealed record GetXmlForCommonPropertiesOfAllItemTypes(
        string ItemTypeId,
        string DefaultLanguageCode,
        bool ItemTypeIsRelationship,
        ImplementationType ImplementationType
    ) : Aras.Mediator.IAction<string>;

    /// <summary>
    /// Handles the action by returning the filled template. The only state it holds is the cache it
    /// was given, so every call performs its own five name lookups.
    /// </summary>
    internal sealed class GetXmlForCommonPropertiesOfAllItemTypesHandler : Aras.Mediator.IActionHandler<GetXmlForCommonPropertiesOfAllItemTypes, string>
    {
        /// <summary>
        /// Source of the ids of the Identity, Life Cycle State, Permission, Team and User item
        /// types, which the template needs as data sources of its reference properties.
        /// </summary>
        private readonly ICacheItemType _cacheItemType;

        /// <summary>
        /// Only stores the cache; no lookup happens until Invoke runs.
        /// </summary>
        public GetXmlForCommonPropertiesOfAllItemTypesHandler(ICacheItemType cacheItemType)
        {
            this._cacheItemType = cacheItemType;
        }

        /// <summary>
        /// Resolves the referenced ids, computes the keyed_name index flag and returns the filled
        /// template. It neither parses nor validates the text, so the output is first checked as
        /// XML when a caller loads it.
        /// </summary>
        public string Invoke(GetXmlForCommonPropertiesOfAllItemTypes action)
        {
            // Concatenated straight into the template as the data source of id and config_id, so
            // both point back at the item type being described. Because it is joined into the
            // format string before formatting, it is read as part of the format text rather than
            // passed as an argument.
            string itemTypeId = action.ItemTypeId;
            // Fills the xml:lang attribute of the four labels, which sit on classification,
            // is_released, not_lockable and team_id; no other property gets a label here. Example:
            // with code en, the classification label becomes an i18n:label element with
            // xml:lang='en' and the text Classification.
            string defaultLanguageCode = action.DefaultLanguageCode;
            // Relationship item types never index keyed_name, whatever their implementation type.
            bool itemTypeIsRelationship = action.ItemTypeIsRelationship;
            // Only Table counts as indexable; any other implementation type leaves keyed_name
            // unindexed.
            ImplementationType implementationType = action.ImplementationType;

            // Identity id, used as the data source of both owned_by_id and managed_by_id. These
            // two reference properties are marked readonly 0, unlike most of the template.
            string identityId = this.GetItemTypeIdentityId();
            // Life Cycle State id, the data source of current_state. The plain string property
            // state next to it holds up to 32 characters and has no data source.
            string lifeCycleStateId = this.GetItemTypeLifeCycleStateId();
            // User id, shared by created_by_id, modified_by_id and locked_by_id, all three
            // readonly. Of the three, only created_by_id is required.
            string userId = this.GetItemTypeUserId();
            // Permission id for permission_id, one of the five required properties together with
            // id, created_on, created_by_id and config_id.
            string permissionId = this.GetItemTypePermissionId();
            // Team id for team_id, which is editable and carries the label Team.
            string teamId = this.GetItemTypeTeamId();
            // Yields 1 only for a non-relationship item type stored as a table. Example:
            // ItemTypeIsRelationship false with ImplementationType.Table gives 1, so keyed_name is
            // indexed; true with Table gives 0, and false with any other implementation type also
            // gives 0. Every other property in the template has is_indexed fixed at 0, so this
            // flag is the only indexing choice the inputs influence.
            string isIndexedValue = itemTypeIsRelationship || implementationType != ImplementationType.Table ? "0" : "1";

            // In the template, {0} becomes the i18n prefix on label elements, {2} the language
            // code and {3} the keyed_name index flag. Each Item is an add request with doGetItem
            // set to 0, and every property is hidden under both hidden flags and is not keyed.
            // Data types are ten item references, five strings, four booleans, two dates with the
            // short_date_time pattern, one integer and one text. Stored lengths are fixed:
            // classification 512, keyed_name 128, state 32, and 8 each for major_rev and
            // minor_rev.
            return string.Format(CultureInfo.InvariantCulture, "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>classification</name>" +
                                                                    "<{0}:label xml:lang='{2}'>Classification</{0}:label>" +
                                                                    "<data_type>string</data_type>" +
                                                                    "<stored_length>512</stored_length>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>{3}</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>keyed_name</name>" +
                                                                    "<data_type>string</data_type>" +
                                                                    "<stored_length>128</stored_length>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>1</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>id</name>" +
                                                                    "<data_type>item</data_type>" +
                                                                    "<data_source>" + itemTypeId + "</data_source>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>1</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>created_on</name>" +
                                                                    "<data_type>date</data_type>" +
                                                                    "<pattern>short_date_time</pattern>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>1</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>created_by_id</name>" +
                                                                    "<data_type>item</data_type>" +
                                                                    "<data_source>" + userId + "</data_source>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>owned_by_id</name>" +
                                                                    "<data_type>item</data_type>" +
                                                                    "<data_source>" + identityId + "</data_source>" +
                                                                    "<readonly>0</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>managed_by_id</name>" +
                                                                    "<data_type>item</data_type>" +
                                                                    "<data_source>" + identityId + "</data_source>" +
                                                                    "<readonly>0</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>modified_on</name>" +
                                                                    "<data_type>date</data_type>" +
                                                                    "<pattern>short_date_time</pattern>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>modified_by_id</name>" +
                                                                    "<data_type>item</data_type>" +
                                                                    "<data_source>" + userId + "</data_source>" +
                                                                    "<readonly>1</readonly>" +
                                                                "</Item>" +
                                                                "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>current_state</name>" +
                                                                    "<data_type>item</data_type>" +
                                                                    "<data_source>" + lifeCycleStateId + "</data_source>" +
                                                                    "<readonly>1</readonly>" +
                                                                "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>state</name>" +
                                                                    "<data_type>string</data_type>" +
                                                                    "<stored_length>32</stored_length>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>locked_by_id</name>" +
                                                                    "<data_type>item</data_type>" +
                                                                    "<data_source>" + userId + "</data_source>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>is_current</name>" +
                                                                    "<data_type>boolean</data_type>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>major_rev</name>" +
                                                                    "<data_type>string</data_type>" +
                                                                    "<stored_length>8</stored_length>" +
                                                                    "<readonly>0</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>minor_rev</name>" +
                                                                    "<data_type>string</data_type>" +
                                                                    "<stored_length>8</stored_length>" +
                                                                    "<readonly>0</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>is_released</name>" +
                                                                    "<{0}:label xml:lang='{2}'>Released</{0}:label>" +
                                                                    "<data_type>boolean</data_type>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>not_lockable</name>" +
                                                                    "<{0}:label xml:lang='{2}'>Not Lockable</{0}:label>" +
                                                                    "<data_type>boolean</data_type>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>css</name>" +
                                                                    "<data_type>text</data_type>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>generation</name>" +
                                                                    "<data_type>integer</data_type>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>new_version</name>" +
                                                                    "<data_type>boolean</data_type>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>1</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>config_id</name>" +
                                                                    "<data_type>item</data_type>" +
                                                                    "<data_source>" + itemTypeId + "</data_source>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>1</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>permission_id</name>" +
                                                                    "<data_type>item</data_type>" +
                                                                    "<data_source>" + permissionId + "</data_source>" +
                                                                    "<readonly>1</readonly>" +
                                                                  "</Item>" +
                                                                  "<Item type='Property' action='add' doGetItem='0'>" +
                                                                    "<is_required>0</is_required>" +
                                                                    "<is_indexed>0</is_indexed>" +
                                                                    "<is_keyed>0</is_keyed>" +
                                                                    "<is_hidden>1</is_hidden>" +
                                                                    "<is_hidden2>1</is_hidden2>" +
                                                                    "<name>team_id</name>" +
                                                                    "<{0}:label xml:lang='{2}'>Team</{0}:label>" +
                                                                    "<data_type>item</data_type>" +
                                                                    "<data_source>" + teamId + "</data_source>" +
                                                                    "<readonly>0</readonly>" +
                                                                  "</Item>",
                "i18n",
                "http://www.aras.com/I18N",
                defaultLanguageCode,
                isIndexedValue);
        }

        /// <summary>
        /// Each helper below asks the cache for an item type by name and returns that item type's
        /// Id. The ids therefore reflect whatever the cache holds for those names when Invoke runs.
        /// </summary>
        private string GetItemTypeIdentityId()
        {
            return this._cacheItemType.GetItemType(CriteriaType.Name, "Identity").Id;
        }

        /// <summary>
        /// Looks up the Life Cycle State item type, whose id becomes the data source of
        /// current_state.
        /// </summary>
        private string GetItemTypeLifeCycleStateId()
        {
            return this._cacheItemType.GetItemType(CriteriaType.Name, "Life Cycle State").Id;
        }

        /// <summary>
        /// Looks up the Permission item type, whose id becomes the data source of permission_id.
        /// </summary>
        private string GetItemTypePermissionId()
        {
            return this._cacheItemType.GetItemType(CriteriaType.Name, "Permission").Id;
        }

        /// <summary>
        /// Looks up the Team item type, whose id becomes the data source of team_id.
        /// </summary>
        private string GetItemTypeTeamId()
        {
            return this._cacheItemType.GetItemType(CriteriaType.Name, "Team").Id;
        }

        /// <summary>
        /// Looks up the User item type, whose id is shared by three of the template's reference
        /// properties.
        /// </summary>
        private string GetItemTypeUserId()
        {
            return this._cacheItemType.GetItemType(CriteriaType.Name, "User").Id;
        }
    }
}
