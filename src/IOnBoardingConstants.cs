/*
 * Declares parameterless getters for fixed integer settings and one character array. The shown
 * implementation returns literals and keeps no state, so call order does not matter.
 */
namespace SolreTor
{
    public interface IOnBoardingConstants
    {
        int GetObmeDorAPVersion();

        int GetVersionForEnableCrashAnalyticsAndAssetRepairStatus();

        int GetVersionForExpertRepairLogs();

        int GetVersionForCheckReadiness();

        int GetVersionForTriggerDeepSleep();

        int GetGOTAImageUploadVersion();

        int differenceInLength();

        int GetDeviceFWVersionFromBinFileName();

        int GetFolderNamePrefix();

        int GetFolderNameSuffix();

        int GetFileNameLength();

        char[] GetVersionNameSplitter();
    }
}
