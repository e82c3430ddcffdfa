/*
 * Option flags for versioning an item. LockNewInstanceOnVersion stays null until assigned, and
 * assigning null stores false.
 */
namespace Aras.Server.Core
{
    internal class VersionItemOptions
    {
        internal bool IgnorePermissions;
        internal bool AllowUpdateWithoutLock;

        private bool? _lockNewInstanceOnVersion;
        internal bool? LockNewInstanceOnVersion
        {
            get
            {
                return _lockNewInstanceOnVersion;
            }

            set
            {
                _lockNewInstanceOnVersion = value ?? false;
            }
        }
    }
}
