/*
 * Adapts delegates into a database command. Execute passes the connection stored by SetDatabase to
 * the action. CanExecute runs the optional predicate and is true when none was given. The batch
 * flag is fixed at construction, and the exclusive invoker uses it to decide whether to repeat the
 * command.
 */
using System;

namespace Aras.Server.Core
{
    internal class RelayCommand : DbCommand
    {
        private readonly Action<IInnovatorDatabase> _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action<IInnovatorDatabase> execute) : this(execute, null)
        {
        }

        public RelayCommand(Action<IInnovatorDatabase> execute, Func<bool> canExecute) : this(execute, canExecute, false) { }

        public RelayCommand(Action<IInnovatorDatabase> execute, Func<bool> canExecute, bool isBatchExecutionSupported)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;

            this.IsBatchExecutionSupported = isBatchExecutionSupported;
        }

        public override bool CanExecute()
        {
            // With no predicate the command always reports that it can run, so an exclusive
            // invoker executes it at least once.
            return _canExecute?.Invoke() ?? true;
        }

        public override void Execute()
        {
            _execute(this.Database);
        }

        public override bool IsBatchExecutionSupported { get; }
    }
}
