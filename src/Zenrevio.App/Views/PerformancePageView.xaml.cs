/*
 * Only loads the layout defined in markup; no behaviour is added here.
 */
using System.Windows.Controls;

namespace Zenrevio.App.Views;

public partial class PerformancePageView : UserControl
{
    public PerformancePageView() => InitializeComponent();
}
