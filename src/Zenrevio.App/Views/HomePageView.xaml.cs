/*
 * Code-behind of the Home page; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Zenrevio.App.Views;

public partial class HomePageView : UserControl
{
    public HomePageView() => InitializeComponent();
}
