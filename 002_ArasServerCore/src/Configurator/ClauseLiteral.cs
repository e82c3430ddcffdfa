namespace Aras.Server.Core.Configurator
{
	/// <summary>
	/// One literal of a CNF clause: a term, whether it stands negated, and whether it is a service
	/// literal that the conversion added and that results do not show.
	/// </summary>
	internal class ClauseLiteral
	{
		internal ExpressionTerm Literal { get; }

		internal bool IsNegated { get; }

		internal bool IsService { get; }

		internal ClauseLiteral(ExpressionTerm literal, bool isNegated, bool isService = false)
		{
			Literal = literal;
			IsNegated = isNegated;
			IsService = isService;
		}
	}
}
