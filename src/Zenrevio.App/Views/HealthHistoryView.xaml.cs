/*
 * Code-behind of the health history view; it only loads its markup.
 */
using System.Windows.Controls;

namespace Zenrevio.App.Views;

public partial class HealthHistoryView : UserControl
{
    public HealthHistoryView() => InitializeComponent();
}
