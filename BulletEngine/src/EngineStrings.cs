/*
 * Converts engine enum values into display strings. Each overload is a switch with one case per
 * listed member. Any value without a case, such as an integer cast to the enum, falls through to
 * the shared "??? Unknown ???" text instead of throwing.
 */
namespace BulletEngine
{
    public static class EngineStrings
    {
        #region localizable string functions
        public static string GetLocalString(Logger.eLogLevel val)
        {
            switch (val)
            {
                case Logger.eLogLevel.Verbose: return "Verbose"; 
                case Logger.eLogLevel.Info:    return "Info";
                case Logger.eLogLevel.Warning: return "Warning";
                case Logger.eLogLevel.Error:   return "Error";
                // The lower-case member name is displayed as the two-word text "Fatal Error".
                case Logger.eLogLevel.fatalerror: return "Fatal Error";
                default:                       return "??? Unknown ???";
            }
        }

        public static string GetLocalString(BulletEngine.Performance.PerformanceViewerMode val)
        {
            switch (val)
            {
                // These strings match the member names exactly.
                case BulletEngine.Performance.PerformanceViewerMode.ByTracker:           return "ByTracker";
                case BulletEngine.Performance.PerformanceViewerMode.ByThread:            return "ByThread";
                case BulletEngine.Performance.PerformanceViewerMode.ByThreadMergeAll:    return "ByThreadMergeAll";
                case BulletEngine.Performance.PerformanceViewerMode.ByThreadMergeNames: return "ByThreadMergeNames";
                default:                                                               return "??? Unknown ???";
            }
        }
        #endregion
    }
}
