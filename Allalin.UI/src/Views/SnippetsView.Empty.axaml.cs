using Avalonia.Controls;

namespace Allalin.UI.Views;

public partial class SnippetsView : UserControl
{
}
