namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// One literal of a CNF clause: a term, whether it appears negated, and whether it is a helper
    /// term added by the conversion (a service literal) rather than a term of the expression.
    /// </summary>
    public sealed class ClauseLiteral
    {
        public ClauseLiteral(ExpressionTerm literal, bool isNegated, bool isService = false)
        {
            Literal = literal;
            IsNegated = isNegated;
            IsService = isService;
        }

        public ExpressionTerm Literal { get; }

        public bool IsNegated { get; }

        public bool IsService { get; }
    }
}
