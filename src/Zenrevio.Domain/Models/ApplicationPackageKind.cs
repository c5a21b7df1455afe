/*
 * Names three kinds of application package: Win32, Store and WinGet.
 */
namespace Zenrevio.Domain.Models;

public enum ApplicationPackageKind
{
    Win32,
    Store,
    WinGet
}
