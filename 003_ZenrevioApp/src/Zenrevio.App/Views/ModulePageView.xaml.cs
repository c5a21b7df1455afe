using System.Windows.Controls;

namespace Zenrevio.App.Views;

public partial class ModulePageView : UserControl
{
    public ModulePageView() => InitializeComponent();
}
