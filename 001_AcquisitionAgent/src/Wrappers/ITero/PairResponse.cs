/*
 * Request body naming the account to pair, and the response whose data holds a company id,
 * warnings and a fresh token set.
 */
namespace Acquisition_Agent.Wrappers.ITero;

public class PairRequest
{
    public int AccountId { get; set; }
}

public class PairResponse
{
    public CompanyData Data { get; set; }
    public string? Status { get; set; }
}

public class CompanyData
{
    public TokenResponse OAuthResponse { get; set; }
    public string[] Warnings { get; set; }
    public int CompanyId { get; set; }
}
