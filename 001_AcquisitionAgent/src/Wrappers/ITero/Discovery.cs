/*
 * Deserialization shape for a discovery response that lists API entries by domain and path.
 */
namespace Acquisition_Agent.Wrappers.ITero;

public class DiscoveryResponse
{
    public DiscoveryApiEntry[] APIs { get; set; }
}

public class DiscoveryApiEntry
{
    public string? Domain { get; set; }
    public string? Path { get; set; }
}
