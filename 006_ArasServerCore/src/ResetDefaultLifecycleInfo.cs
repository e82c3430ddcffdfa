/*
 * Carries the old and new life cycle and state ids for a reset, plus an enum choosing the current
 * map's or the default map's start state.
 */
namespace Aras.Server.Core
{
    public class ResetDefaultLifecycleInfo
    {
        public string OldLifecycleId { get; set; }

        public string NewLifecycleId { get; set; }

        public string OldLifecycleStateId { get; set; }

        public string NewLifecycleStateId { get; set; }

        public ResetDefaultLifecycleInfo()
        {
        }

        public enum LifecycleResetType
        {
            DoResetToStartStateOfCurrentMap = 0,
            DoResetToStartStateOfDefaultMap = 1,
        }
    }
}
