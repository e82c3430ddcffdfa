/*
 * Mediator request carrying an action with old and new state and LcMap ids, answered with
 * ActionCommentParams.
 */
using Aras.Mediator;

namespace Aras.Server.Lifecycle.History;

internal sealed record GetActionParams4History(
        Aras.Server.Core.ChangeTracker.Actions Act,
        string OldStateId,
        string NewStateId,
        string OldLcMapId,
        string NewLcMapId)
    : IAction<Aras.Server.Core.ChangeTracker.ActionCommentParams>;
