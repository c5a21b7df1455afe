/*
 * Represents one setup option in a selectable list: fixed descriptive data plus a bindable
 * selection flag. The option counts as recommended only when its risk level is Safe.
 */
using Zenrevio.Domain.Models;

namespace Zenrevio.App.ViewModels;

public sealed class SetupChoiceViewModel : ObservableObject
{
    private bool isSelected;

    public SetupChoiceViewModel(string id, string title, string description, string category, RiskLevel risk, bool isSelected)
    {
        Id = id;
        Title = title;
        Description = description;
        Category = category;
        Risk = risk;
        // The field is assigned directly, so construction raises no change notification.
        this.isSelected = isSelected;
    }

    public string Id { get; }
    public string Title { get; }
    public string Description { get; }
    public string Category { get; }
    public RiskLevel Risk { get; }
    public bool IsRecommended => Risk == RiskLevel.Safe;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
