/*
 * Declares a public interface that has no members, so implementing it requires nothing.
 */
using static System.Runtime.InteropServices.JavaScript.JSType;
namespace SolreTor
{
    public interface IObmeDorOTAData
    {
    }
}
