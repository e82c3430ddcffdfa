/*
 * Builds the add XML for the release_date, effective_date and superseded_date properties of a
 * versionable ItemType, each one a hidden date property with a localized label. The caller
 * supplies the attribute text for each Item tag, and the label language is the session's default
 * language code.
 */
using System.Globalization;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType.Properties;

internal sealed record GetXmlForSpecificPropertiesOfVersionableItemType(
    string Release_dateAttributes,
    string Effective_dateAttributes,
    string Superseded_dateAttributes) : IAction<string>;

internal sealed class GetXmlForSpecificPropertiesOfVersionableItemTypeHandler : IActionHandler<GetXmlForSpecificPropertiesOfVersionableItemType, string>
{
    /// <summary>
    /// The i18n context is fetched once in the constructor, but the language code is read again on
    /// every Invoke.
    /// </summary>
    private readonly ISessionI18nContext _sessionI18NContext;

    public GetXmlForSpecificPropertiesOfVersionableItemTypeHandler(ISessionI18nProvider sessionI18NProvider)
    {
        _sessionI18NContext = sessionI18NProvider.GetSessionI18nContext();
    }

    /// <summary>
    /// Formatting runs in two passes. First, interpolation turns {{0}} into a literal {0}. Then
    /// string.Format fills {0} with i18n, {1} with the language code, and {2} to {4} with the raw
    /// attribute strings. For example, with en, &lt;{{0}}:label xml:lang='{{1}}'&gt; becomes
    /// &lt;i18n:label xml:lang='en'&gt;. The i18n prefix is not declared in the fragment, so it
    /// parses only inside a context that binds it.
    /// </summary>
    public string Invoke(GetXmlForSpecificPropertiesOfVersionableItemType action) =>
        string.Format(CultureInfo.InvariantCulture,
        "<Item type='Property' {2}>" +
        $"<is_required>0</is_required><is_indexed>0</is_indexed><is_keyed>0</is_keyed><is_hidden>1</is_hidden><is_hidden2>1</is_hidden2>" +
        $"<name>release_date</name>" +
        $"<{{0}}:label xml:lang='{{1}}'>Release Date</{{0}}:label>" +
        $"<data_type>date</data_type><pattern>short_date_time</pattern><readonly>1</readonly></Item>" +
        "<Item type='Property' {3}>" +
        $"<is_required>0</is_required>" +
        $"<is_indexed>0</is_indexed>" +
        $"<is_keyed>0</is_keyed>" +
        $"<is_hidden>1</is_hidden><is_hidden2>1</is_hidden2>" +
        $"<name>effective_date</name>" +
        $"<{{0}}:label xml:lang='{{1}}'>Effective Date</{{0}}:label>" +
        $"<data_type>date</data_type><pattern>short_date_time</pattern><readonly>0</readonly>" +
        $"</Item>" +
        "<Item type='Property' {4}>" +
        $"<is_required>0</is_required>" +
        $"<is_indexed>0</is_indexed>" +
        $"<is_keyed>0</is_keyed>" +
        $"<is_hidden>1</is_hidden><is_hidden2>1</is_hidden2>" +
        $"<name>superseded_date</name>" +
        $"<{{0}}:label xml:lang='{{1}}'>Superseded Date</{{0}}:label>" +
        $"<data_type>date</data_type><pattern>short_date_time</pattern><readonly>0</readonly>" +
        $"</Item>",
        "i18n", _sessionI18NContext.GetDefaultLanguageCode(), action.Release_dateAttributes, action.Effective_dateAttributes, action.Superseded_dateAttributes);
}
