/*
 * Numbers the log categories explicitly, so reordering the members won't change any value; 0 is
 * Unknown.
 */
namespace Allalin.Data
{
    public enum ApplicationLogCategory
    {
        Unknown = 0,
        System = 1,
        Connections = 2,
        Workspaces = 3,
        FileOperations = 4,
        Sync = 5,
        Ssh = 6,
        PortForwarding = 7,
        Transfers = 8,
        Settings = 9,
        Security = 10,
    }
}
