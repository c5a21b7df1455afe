using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface ISettingsStore { Task<UserSettings> LoadAsync(CancellationToken cancellationToken); Task SaveAsync(UserSettings settings,CancellationToken cancellationToken); }
