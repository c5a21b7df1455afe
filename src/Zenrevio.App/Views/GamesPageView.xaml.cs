/*
 * Code-behind of the Games page; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Zenrevio.App.Views;

public partial class GamesPageView : UserControl
{
    public GamesPageView() => InitializeComponent();
}
