/*
 * Base page model whose Title is looked up from the localization service by TitleKey on every
 * read. Any property change on that service raises a Title change so bound views refresh. The
 * activation and deactivation hooks do nothing unless overridden.
 */
using System.Threading.Tasks;
using Zenrevio.App.Services;

namespace Zenrevio.App.ViewModels;

public abstract class PageViewModel : ObservableObject
{
    protected PageViewModel(LocalizationService localization, string titleKey)
    {
        Localization = localization;
        TitleKey = titleKey;
        localization.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Title));
    }

    protected LocalizationService Localization { get; }
    public string TitleKey { get; }
    public string Title => Localization[TitleKey];

    public virtual Task ActivateAsync() => Task.CompletedTask;

    public virtual void OnDeactivated()
    {
    }
}
