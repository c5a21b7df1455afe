/*
 * Keeps a short, observable list of on-screen notifications: Publish appends a new entry with a
 * fresh id, and Dismiss removes an entry by that id.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace Zenrevio.App.Services;

public sealed record NotificationMessage(Guid Id, string Title, string Message, NotificationLevel Level);

public sealed class NotificationCenter
{
    public ObservableCollection<NotificationMessage> Messages { get; } = [];

    public void Publish(string title, string message, NotificationLevel level)
    {
        // The list holds at most four messages. Publishing a fifth first drops the oldest entry at
        // index 0, so the newest always lands at the end.
        if (Messages.Count >= 4)
        {
            Messages.RemoveAt(0);
        }

        Messages.Add(new NotificationMessage(Guid.NewGuid(), title, message, level));
    }

    public void Dismiss(Guid id)
    {
        // An unknown or already dismissed id matches nothing and leaves the list unchanged.
        var item = Messages.FirstOrDefault(item => item.Id == id);
        if (item is not null)
        {
            Messages.Remove(item);
        }
    }
}
