/*
 * Asynchronously describes, as BrokeredConnection values, the connections whose ids are passed,
 * and supports cancellation.
 */
namespace Allalin.Core;

public interface IBrokeredConnectionCatalog
{
    Task<IReadOnlyList<BrokeredConnection>> DescribeAsync(
        IReadOnlyCollection<Guid> connectionIds,
        CancellationToken cancellationToken = default);
}
