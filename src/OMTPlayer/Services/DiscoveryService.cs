/*
 * Tracks OMT sources found through the libomtnet discovery singleton and keeps a shared table of
 * them. A timer polls the discovery address list, adds new entries and flags missing ones as
 * unavailable. Readers query the table from any thread, and subscribers get a sorted list of
 * available sources whenever a poll changes something. If the native libraries fail to load, the
 * service stays in offline mode and polling does nothing.
 */
using OMTPlayer.Models;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace OMTPlayer.Services;

/// <summary>
/// Discovers OMT sources via libomtnet's OMTDiscovery (Bonjour/DNS-SD).
/// Polls every 2 seconds and emits events when sources appear or disappear.
/// </summary>
public sealed class DiscoveryService : IDisposable
{
    /// <summary>
    /// Keyed by MakeId of the trimmed address. Entries are never removed, only flagged unavailable,
    /// so GetSource can still return a lost source while GetSources and ResolveAddress skip it.
    /// </summary>
    private readonly ConcurrentDictionary<string, SourceInfo> _sources = new();
    private readonly ILogger<DiscoveryService> _logger;
    private readonly Timer _timer;
    /// <summary>
    /// True only when InitializeOmt returned without throwing; while false, Poll returns at once
    /// even though the timer keeps firing.
    /// </summary>
    private readonly bool _initialized;

    /// <summary>
    /// Raised from the timer callback rather than a caller's thread, carrying a fresh list of
    /// available sources sorted by FullName.
    /// </summary>
    public event Action<List<SourceInfo>>? SourcesChanged;

    public DiscoveryService(ILogger<DiscoveryService> logger, IConfiguration config)
    {
        _logger = logger;

        try
        {
            InitializeOmt(config);
            _initialized = true;
        }
        catch (DllNotFoundException)
        {
            _logger.LogWarning(
                "libomtnet.dll not found — place libomtnet.dll + libvmx.dll in the libs\\ folder. " +
                "Running in offline mode (no source discovery).");
        }
        catch (TypeLoadException)
        {
            _logger.LogWarning(
                "libomtnet types could not be loaded — is libvmx.dll present alongside the exe? " +
                "Running in offline mode.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OMT Discovery init failed. Running in offline mode.");
        }

        // Started even in offline mode; the first poll runs after 1 second, then every 2 seconds.
        _timer = new Timer(Poll, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Kept out of line so libomtnet types are resolved only when this method is JIT-compiled on
    /// its first call, which happens inside the constructor's try, letting a missing assembly
    /// surface as one of the caught exceptions.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitializeOmt(IConfiguration config)
    {
        // A missing or empty setting leaves the library's default discovery behaviour untouched.
        var server = config.GetValue<string>("OMT:DiscoveryServer");
        if (!string.IsNullOrEmpty(server))
        {
            _logger.LogInformation("Configuring OMT Discovery Server: {Url}", server);
            libomtnet.OMTSettings.GetInstance().SetString("DiscoveryServer", server);
        }

        // The returned instance is discarded; the call only starts the discovery singleton that
        // PollOmt fetches again.
        libomtnet.OMTDiscovery.GetInstance();
        _logger.LogInformation("OMT Discovery initialized (DNS-SD, UDP 5353)");
    }

    public List<SourceInfo> GetSources() =>
        _sources.Values.Where(s => s.IsAvailable).OrderBy(s => s.FullName).ToList();

    public SourceInfo? GetSource(string id) =>
        _sources.TryGetValue(id, out var s) ? s : null;

    public string? ResolveAddress(string sourceId)
    {
        if (_sources.TryGetValue(sourceId, out var s) && s.IsAvailable)
            return s.FullName;
        return null;
    }

    public bool IsAvailable => _initialized;

    private void Poll(object? _)
    {
        if (!_initialized) return;
        try { PollOmt(); }
        catch (Exception ex) { _logger.LogError(ex, "Discovery poll error"); }
    }

    /// <summary>
    /// Same out-of-line reason as InitializeOmt, so load failures and native errors land in Poll's
    /// catch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PollOmt()
    {
        var discovery = libomtnet.OMTDiscovery.GetInstance();
        var addresses = discovery.GetAddresses();
        var currentIds = new HashSet<string>();
        bool changed = false;

        foreach (var addr in addresses)
        {
            if (string.IsNullOrWhiteSpace(addr)) continue;
            var id = MakeId(addr);
            currentIds.Add(id);

            if (!_sources.ContainsKey(id))
            {
                _sources.TryAdd(id, ParseAddress(addr));
                changed = true;
                _logger.LogInformation("Source found: {Name}", addr);
            }
            else if (!_sources[id].IsAvailable)
            {
                // A source that returns under the same trimmed name reuses its old entry, keeping
                // its original DiscoveredAt.
                _sources[id].IsAvailable = true;
                changed = true;
            }
        }

        // A single poll without the address is enough to mark a source lost.
        foreach (var kv in _sources)
        {
            if (!currentIds.Contains(kv.Key) && kv.Value.IsAvailable)
            {
                kv.Value.IsAvailable = false;
                changed = true;
                _logger.LogInformation("Source lost: {Name}", kv.Value.FullName);
            }
        }

        // At most one event per poll, however many sources changed.
        if (changed) SourcesChanged?.Invoke(GetSources());
    }

    // "Device (Source)"                  → Device / Source
    private static SourceInfo ParseAddress(string address)
    {
        var s = address.Trim();
        string device = s, source = "";

        // "Cam (Main (B))" gives device "Cam" and source "Main (B)", since the last ')' closes the
        // span; "(x)" or a name without parentheses keeps the whole string as device with an empty
        // source.
        var open = s.IndexOf('(');
        var close = s.LastIndexOf(')');

        if (open > 0 && close > open)
        {
            device = s[..open].Trim();
            source = s[(open + 1)..close].Trim();
        }

        return new SourceInfo
        {
            Id = MakeId(s),
            FullName = s,
            DeviceName = device,
            SourceName = source,
            IsAvailable = true,
            DiscoveredAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// URL-safe Base64 of the trimmed UTF-8 text with padding dropped, e.g. "ab" gives "YWI=" then
    /// "YWI"; addresses differing only in surrounding spaces share one id.
    /// </summary>
    private static string MakeId(string address) =>
        Convert.ToBase64String(
            System.Text.Encoding.UTF8.GetBytes(address.Trim()))
            .Replace("=", "").Replace("+", "-").Replace("/", "_");

    public void Dispose() => _timer.Dispose();
}
