namespace Aras.QueryBuilder
{
    /// <summary>
    /// A literal operand. RawValue is the text as written in the condition, where "$name" names an
    /// environment attribute and "$$" stands for one "$"; Value is the text with "$$" read as "$".
    /// </summary>
    public sealed class Constant : Value
    {
        public Constant(string rawValue)
        {
            RawValue = rawValue ?? string.Empty;
        }

        public string RawValue { get; }

        public string Value => RawValue.Replace("$$", "$");

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
