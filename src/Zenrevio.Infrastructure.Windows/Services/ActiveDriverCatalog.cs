/*
 * Pairs a loaded driver catalog manifest with the path of its database file.
 */
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

public sealed record ActiveDriverCatalog(DriverCatalogManifest Manifest, string DatabasePath);
