/*
 * Carries delete options: whether the call is a delete action, whether before and after delete
 * server events run (both default true), and optional custom callbacks.
 */
using System;

namespace Aras.Server.Core;

internal class DeleteItemInstructions
{
    internal bool IsActionDelete { get; set; }
    internal bool RunOnBeforeDeleteServerEvent { get; set; } = true;
    internal bool RunOnAfterDeleteServerEvent { get; set; } = true;
    internal Action<ItemTypeInfo, string[]> RunCustomOnBeforeDeleteEventHandler;
    internal Action<ItemTypeInfo, string[]> RunCustomOnAfterDeleteEventHandler;
}
