/*
 * Declares a public interface with no members; DevicesOnBoarding is the shown class that
 * implements it.
 */
namespace SolreTor
{
    public interface IDevicesOnBoarding
    {
    }
}
