/*
 * Carries a firmware information string as a settable message payload.
 */
namespace SolreTor.Model;

public sealed class FirmwareUpdatedMessage
{
    public string FirmwareInfo { get; set; }
}
