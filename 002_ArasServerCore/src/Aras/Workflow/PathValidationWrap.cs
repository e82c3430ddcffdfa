/*
 * Builds a workflow path from the current row of a query result.
 */
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Workflow {
	class PathValidationWrap : WorkflowProcessPath {
		#region constructors

		internal PathValidationWrap(IInnovatorDataSet rs) : base(rs) {}

		#endregion
	}
}
