/*
 * Supplies the onboarding constants contract with fixed values: each getter returns a literal and
 * keeps no state.
 */
namespace SolreTor
{
    public class OnBoardingConstants : IOnBoardingConstants
    {
        public int GetObmeDorAPVersion()
        {
            return 5;
        }
        public int GetVersionForEnableCrashAnalyticsAndAssetRepairStatus()
        {
            return 6;
        }
        public int GetVersionForExpertRepairLogs()
        {
            return 7;
        }
        public int GetVersionForCheckReadiness()
        {
            return 9;
        }
        public int GetVersionForTriggerDeepSleep()
        {
            return 9;
        }
        public int GetGOTAImageUploadVersion()
        {
            return 13;
        }
        public int differenceInLength()
        {
            return 1;
        }

        public int GetDeviceFWVersionFromBinFileName()
        {
            return 1;
        }
        /// <summary>
        /// Prefix and suffix are adjacent values, 59999998 and 59999999. Each is eight digits long,
        /// the same count that GetFileNameLength returns.
        /// </summary>
        public int GetFolderNamePrefix()
        {
            return 59999998;
        }
        public int GetFolderNameSuffix()
        {
            return 59999999;
        }
        public int GetFileNameLength()
        {
            return 8;
        }
        /// <summary>
        /// Builds a new two-element array of lowercase v and space on each call, so a caller that
        /// alters it does not affect later calls.
        /// </summary>
        public char[] GetVersionNameSplitter()
        {
            return new char[] { 'v', ' ' };
        }
    }
}
