/*
 * Gives the workspaces dialog a vector info icon built from path markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Allalin.UI.Views
{
    public partial class WorkspacesDialog : Window
    {
        private static Geometry BuildInfoIcon()
        {
            // The path fits a 16-unit box: a ring with radii 7 and 5.6 around (8,8), plus a dot
            // and a bar forming an "i".
            return StreamGeometry.Parse("M8,1 A7,7 0 1 1 8,15 A7,7 0 1 1 8,1 Z M8,2.4 A5.6,5.6 0 1 0 8,13.6 A5.6,5.6 0 1 0 8,2.4 Z M7.3,7 H8.7 V11.6 H7.3 Z M7.3,4.4 H8.7 V5.8 H7.3 Z");
        }
    }
}
