/*
 * Declares one asynchronous call that shares a newly added connection, named by its id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Allalin.UI;

/// <summary>Shares a newly added connection.</summary>
public interface INewConnectionSharing
{
    Task ShareNewConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default);
}
