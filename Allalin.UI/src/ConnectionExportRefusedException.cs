namespace Allalin.UI;

/// <summary>
/// Raised when an export would have contained a value that is meant to stay on this computer.
/// </summary>
public sealed class ConnectionExportRefusedException : System.Exception
{
    public ConnectionExportRefusedException()
        : base("The export was stopped because it would have contained a value that is meant to stay on this computer.")
    {
    }
}
