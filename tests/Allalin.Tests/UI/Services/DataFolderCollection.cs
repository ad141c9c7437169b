using Xunit;

namespace Allalin.Tests.UI.Services;

/// <summary>
/// The area-D tests that change process-wide state (ALLALIN_APP_DATA_DIR, the session bus address,
/// the language Allalin speaks) run beside no other test.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessWideCollection
{
    public const string Name = "UI D process-wide";
}
