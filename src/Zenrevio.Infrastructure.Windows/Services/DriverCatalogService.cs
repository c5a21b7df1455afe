using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

public sealed record ActiveDriverCatalog(DriverCatalogManifest Manifest, string DatabasePath);
