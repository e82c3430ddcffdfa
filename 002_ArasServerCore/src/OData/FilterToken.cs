namespace Aras.Server.Core.OData
{
    /// <summary>
    /// One token of a $filter expression: its kind and its text.
    /// </summary>
    internal sealed class FilterToken
    {
        public FilterToken(FilterTokenType type, string value)
        {
            Type = type;
            Value = value;
        }

        public FilterTokenType Type { get; }

        public string Value { get; }
    }
}
