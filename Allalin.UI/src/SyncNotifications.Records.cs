using System.Net;

namespace Allalin.UI;

/// <summary>
/// A LAN id together with its known endpoints.
/// </summary>
/// <param name="LanId">The LAN id.</param>
/// <param name="Endpoints">That id's known endpoints.</param>
public sealed record NearbyEndpoints(string LanId, IReadOnlyList<IPEndPoint> Endpoints);
