/*
 * Lists the selectable app color themes, with System as the default value zero.
 */
namespace Zenrevio.Domain.Models;

public enum AppTheme
{
    System,
    Light,
    Dark,
    Graphite,
    Sage,
    Ocean,
    Violet,
    Rose,
    DarkSage,
    DarkOcean,
    DarkViolet,
    DarkRose,
    Sand,
    Ice,
    Midnight,
    Ember,
    Amoled
}
