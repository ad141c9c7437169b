/*
 * Supplies the port forwarding view with a data template that builds controls for tunnel card view
 * models.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views
{
    public partial class PortForwardingView : UserControl
    {
        private static IDataTemplate CreateTunnelCardTemplate()
        {
            // Matches only TunnelCardViewModel items, calling BuildTunnelCard for each control the
            // template builds.
            return new FuncDataTemplate<TunnelCardViewModel>((tunnel, _) => BuildTunnelCard());
        }
    }
}
