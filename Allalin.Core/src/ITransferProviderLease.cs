namespace Allalin.Core;

/// <summary>
/// A connected provider lent to one transfer or broker call; disposing the lease hands it back.
/// </summary>
public interface ITransferProviderLease : IAsyncDisposable
{
    ICloudProvider Provider { get; }

    /// <summary>
    /// Tells the lender a call failed, so a provider whose connection the failure spoiled is not lent again.
    /// </summary>
    void ReportFailure(ErrorReason? reason);
}
