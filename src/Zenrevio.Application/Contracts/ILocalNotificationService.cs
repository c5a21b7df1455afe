namespace Zenrevio.Application.Contracts; public interface ILocalNotificationService { Task ShowAsync(string title,string message,CancellationToken cancellationToken); }
