/*
 * Declares a public interface that has no members, so implementing it requires nothing.
 */
namespace SolreTor
{
    public interface IBluetoothAPICall
    {
    }
}
