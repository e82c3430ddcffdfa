namespace Aras.Server.Core.OData
{
    /// <summary>
    /// One segment of an OData resource path, such as Part or Part('key'): its name, the key in
    /// parentheses when there is one (quotes removed, '' read as ') and its kind.
    /// </summary>
    internal sealed class Segment
    {
        public Segment(string segment, SegmentType segmentType)
        {
            SegmentType = segmentType;
            var openParenthesis = segment.IndexOf('(');
            if (openParenthesis < 0 || !segment.EndsWith(")", System.StringComparison.Ordinal))
            {
                SegmentName = segment;
                return;
            }

            SegmentName = segment.Substring(0, openParenthesis);
            var key = segment.Substring(openParenthesis + 1, segment.Length - openParenthesis - 2);
            if (key.Length >= 2 && key[0] == '\'' && key[key.Length - 1] == '\'')
            {
                key = key.Substring(1, key.Length - 2).Replace("''", "'");
            }

            KeyValue = key;
        }

        public string SegmentName { get; }

        /// <summary>
        /// Null when the segment has no key.
        /// </summary>
        public string KeyValue { get; }

        public bool HasKey => !string.IsNullOrEmpty(KeyValue);

        public SegmentType SegmentType { get; }
    }
}
