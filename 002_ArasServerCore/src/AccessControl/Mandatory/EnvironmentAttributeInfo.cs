/*
 * Describes an environment attribute: its id, name, description, data type and the id of the
 * method that yields its value. It also checks whether a name has the required form.
 */
using System;
using System.Text.RegularExpressions;

namespace Aras.Server.Core.AccessControl.Mandatory;

[Serializable]
internal sealed class EnvironmentAttributeInfo
{
    /// <summary>
    /// The Empty instance has blank strings and an undefined type, and stands in for a missing
    /// attribute.
    /// </summary>
    public static EnvironmentAttributeInfo Empty { get; }
        = new EnvironmentAttributeInfo(string.Empty, string.Empty, string.Empty, InnovatorDataType.undefined, string.Empty);

    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public InnovatorDataType Type { get; }
    public string GetValueMethodId { get; }

    public EnvironmentAttributeInfo(string id, string name, string description, InnovatorDataType type, string getValueMethodId)
    {
        Id = id;
        Name = name;
        Description = description;
        Type = type;
        GetValueMethodId = getValueMethodId;
    }

    public static bool IsValidName(string environmentAttributeName)
    {
        // A valid name is a dollar sign followed by one or more word characters. For example,
        // "$user_1" matches, while "user" and "$a-b" do not.
        return NameMatcher.IsMatch(environmentAttributeName);
    }

    private static readonly Regex NameMatcher = new Regex(@"^\$\w+$");
}
