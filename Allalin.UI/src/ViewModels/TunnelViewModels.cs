using System.Threading.Tasks;

namespace Allalin.UI.ViewModels;

/// <summary>How the tunnel list is ordered.</summary>
public enum TunnelSort
{
    Status = 0,
    Name
}

/// <summary>What a tunnel card's buttons do.</summary>
public interface ITunnelCardActions
{
    /// <summary>
    /// Starting and stopping are asynchronous; editing, showing the log and duplicating are not.
    /// </summary>
    Task StartAsync(TunnelCardViewModel card);
    Task StopAsync(TunnelCardViewModel card);
    void Edit(TunnelCardViewModel card);
    void ShowLog(TunnelCardViewModel card);
    void Duplicate(TunnelCardViewModel card);
    Task DeleteAsync(TunnelCardViewModel card);
}
