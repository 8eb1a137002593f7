/*
 * Response listing accounts related to the logged-in user; the settings dialog shows AccountName
 * and pairs by AccountId.
 */
namespace Acquisition_Agent.Wrappers.ITero;

public class RelatedAccountsResponse
{
    public RelatedAccount[] Data { get; set; }
    public string? Status { get; set; }
}

public class RelatedAccount
{
    public int AccountId { get; set; }
    public string? AccountName { get; set; }
    public string? AccountAddress { get; set; }
    public bool IsPaired { get; set; }
}
