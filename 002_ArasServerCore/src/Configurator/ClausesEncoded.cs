using System.Collections.Generic;

namespace Aras.Server.Core.Configurator
{
	/// <summary>
	/// The clause sources that encode a whole scope for the solver.
	/// </summary>
	internal class ClausesEncoded : List<ClauseSource>
	{
	}
}
