using System;

namespace Aras.Server.Core
{
    /// <summary>
    /// Deletes the failed-login rows of application.[LOCKEDUSER] whose lockout has expired, in one
    /// pass.
    /// </summary>
    internal class DeleteExpiredLockedUsersCommand : DbCommand
    {
        public override void Execute()
        {
            // Stored, loaded and compared in UTC, as the rows are written.
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@utcNow", InnovatorDataType.date_, DateTime.UtcNow }
            };

            Database.ExecuteSQL("DELETE FROM application.[LOCKEDUSER] WHERE [EXPIRED_ON] < @utcNow", parameters);
        }

        public override bool CanExecute()
        {
            return true;
        }
    }
}
