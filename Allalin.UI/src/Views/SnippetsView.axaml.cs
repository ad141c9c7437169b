using Avalonia.Controls;
using Avalonia.Input;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class SnippetsView : UserControl
{
}
