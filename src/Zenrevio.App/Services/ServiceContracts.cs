/*
 * Shared small contracts: palette item and notification level enums, plus confirmation prompt and
 * setup wizard opener.
 */
namespace Zenrevio.App.Services;

public enum CommandPaletteItemKind
{
    Page,
    Tool,
    Setting
}

public interface IConfirmationService
{
    bool Confirm(string title, string message);
}

public interface ISetupWizardLauncher
{
    void Open();
}

public enum NotificationLevel
{
    Success,
    Information,
    Warning,
    Error
}
