namespace Aras.QueryBuilder
{
    /// <summary>
    /// A named value supplied when the query runs.
    /// </summary>
    public sealed class Variable : Value
    {
        public Variable(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
