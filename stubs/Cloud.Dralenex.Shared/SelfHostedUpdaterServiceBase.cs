// Stand-in for the maker's shared library (Cloud.Dralenex.Shared): self-update from a manifest.
using System.IO.Compression;
using System.Text.Json;

namespace Cloud.Dralenex.Shared.Web.Services;

/// <summary>
/// Checks a JSON manifest <c>{ "version": 1.2, "url": "…zip" }</c> now and then; when it names a
/// newer version, downloads and unpacks it and hands it to <see cref="ReconfigureAndRestartAsync"/>.
/// </summary>
public abstract class SelfHostedUpdaterServiceBase(string manifestUri, decimal currentVersion, string updatesFolder, string installFolder, string serviceName)
{
    private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

    private static readonly TimeSpan _checkInterval = TimeSpan.FromHours(6);

    protected async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        using var http = new HttpClient();
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var manifest = JsonDocument.Parse(await http.GetStringAsync(manifestUri, cancellationToken));
                var version = manifest.RootElement.GetProperty("version").GetDecimal();
                if (version > currentVersion)
                {
                    var name = version.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    var unzipPath = Path.GetFullPath(Path.Combine(updatesFolder, name));
                    var package = unzipPath + ".zip";
                    Directory.CreateDirectory(updatesFolder);
                    await File.WriteAllBytesAsync(package, await http.GetByteArrayAsync(manifest.RootElement.GetProperty("url").GetString(), cancellationToken), cancellationToken);
                    if (Directory.Exists(unzipPath)) Directory.Delete(unzipPath, true);
                    ZipFile.ExtractToDirectory(package, unzipPath);
                    _logger.Info("{Service}: version {Version} downloaded to {Path}.", serviceName, name, unzipPath);
                    await ReconfigureAndRestartAsync(unzipPath, name, cancellationToken);
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or JsonException or IOException or InvalidDataException or KeyNotFoundException)
            {
                _logger.Warn("{Service}: update check failed: {Error}", serviceName, exception.Message);
            }
            await Task.Delay(_checkInterval, cancellationToken);
        }
    }

    /// <summary>Puts the unpacked files in place and ends the process, for the service manager to restart it.</summary>
    protected virtual Task ReconfigureAndRestartAsync(string unzipPath, string version, CancellationToken cancellationToken)
    {
        foreach (var file in Directory.EnumerateFiles(unzipPath, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(installFolder, Path.GetRelativePath(unzipPath, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        _logger.Info("{Service}: version {Version} installed in {Folder}, restarting.", serviceName, version, installFolder);
        Environment.Exit(1);
        return Task.CompletedTask;
    }
}
