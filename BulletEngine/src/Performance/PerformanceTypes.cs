/*
 * Declares a reset contract and the four modes a performance viewer can be set to.
 */
namespace BulletEngine.Performance
{
    public interface IResetable
    {
        void Reset();
    }
    public enum PerformanceViewerMode
    {
        ByTracker,
        ByThread,
        ByThreadMergeAll,
        ByThreadMergeNames,
    }
}
