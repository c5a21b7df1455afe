namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// Stores 32-bit integer values addressed by a key and a value name.
/// </summary>
public interface IUserDwordStore
{
    int? Read(string key, string name);
    void Write(string key, string name, int value);
    void Delete(string key, string name);
}
