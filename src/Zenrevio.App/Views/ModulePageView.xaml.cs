using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Zenrevio.App.ViewModels;

namespace Zenrevio.App.Views;

public partial class ModulePageView : UserControl
{
    public ModulePageView() => InitializeComponent();

    // A click only asks for the change: the switch keeps showing IsOn until the reloaded list shows the result,
    // so a cancelled or failed change does not leave it flipped.
    private void OnToggleClick(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { DataContext: ModuleItemViewModel item } toggle)
        {
            // SetCurrentValue keeps the IsChecked binding, which a plain assignment would replace.
            toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, item.IsOn);
        }
    }
}
