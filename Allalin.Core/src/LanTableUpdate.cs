using System.Collections.Generic;

namespace Allalin.Core;

/// <summary>
/// The result of one received record applied to the table: what changed and the questions to send in reply.
/// </summary>
internal sealed record LanTableUpdate(
    IReadOnlyList<LanDeviceChangedEventArgs> Changes,
    IReadOnlyList<MdnsQuestion> Questions);
