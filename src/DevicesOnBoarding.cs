/*
 * An empty class that implements the empty onboarding interface and adds no members.
 */
namespace SolreTor
{
    public class DevicesOnBoarding : IDevicesOnBoarding
    {
    }
}
