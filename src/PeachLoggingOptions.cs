using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Peach.Core.Logging;

public sealed class PeachLoggingOptions
{
    public const string SectionName = "PeachLogging";

    public bool Enabled { get; set; } = true;
    public string? AppName { get; set; }
    public string? Instance { get; set; }
    public string? Environment { get; set; }

    public LogLevel MinimumLevel { get; set; } = LogLevel.Information;
    public LogLevel MaxVerbosity { get; set; } = LogLevel.Debug;
    public Dictionary<string, LogLevel> Overrides { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Microsoft.AspNetCore"] = LogLevel.Warning,
        ["Microsoft.EntityFrameworkCore"] = LogLevel.Warning,
        ["System.Net.Http"] = LogLevel.Warning,
        ["Microsoft.Hosting.Lifetime"] = LogLevel.Information
    };

    // Runtime override. Volatile published reference: the enabled check takes a single
    // snapshot per call. Version is bumped whenever the override changes.
    private volatile LevelOverride? _override;
    private int _version;

    public int QueueCapacity { get; set; } = 10_000;
    public int BatchSize { get; set; } = 500;
    public int FlushIntervalMs { get; set; } = 200;
    public int MemoryBufferSize { get; set; } = 2000;
    public int HeartbeatSeconds { get; set; } = 15;

    public List<string> Redact { get; set; } = new()
    {
        "Authorization", "ApiKey", "CallbackAuth", "password", "token", "secret", "Cookie"
    };
    public List<string> RedactPatterns { get; set; } = new();

    public RedisSinkOptions Redis { get; set; } = new();
    public FileSinkOptions File { get; set; } = new();
    public ConsoleCaptureOptions Console { get; set; } = new();

    public static PeachLoggingOptions Load(IConfiguration config)
    {
        var options = new PeachLoggingOptions();
        // Bind fills the Overrides dictionary on top of the defaults set in the initializer.
        // Configured keys add to or replace them, but do not remove the built-in entries.
        config.GetSection(SectionName).Bind(options);

        // Flat PEACHLOG_* keys take precedence over the section.
        options.Enabled = GetBool(config, "PEACHLOG_ENABLED", options.Enabled);
        options.AppName = GetString(config, "PEACHLOG_APPNAME", options.AppName);
        options.Instance = GetString(config, "PEACHLOG_INSTANCE", options.Instance);
        options.MinimumLevel = GetLevel(config, "PEACHLOG_MINIMUMLEVEL", options.MinimumLevel);
        options.MaxVerbosity = GetLevel(config, "PEACHLOG_MAXVERBOSITY", options.MaxVerbosity);

        // MaxVerbosity is the floor the runtime override can never drop below (e.g. Debug =>
        // Debug..Critical can be picked but never Trace). It must be at least as verbose as
        // MinimumLevel, and static Overrides are also de-facto floors and count too.
        if (options.MaxVerbosity > options.MinimumLevel)
        {
            options.MaxVerbosity = options.MinimumLevel;
        }
        // This runs after PEACHLOG_MINIMUMLEVEL and PEACHLOG_MAXVERBOSITY are applied, so the
        // clamp sees the final values. Moving it above those lines would let the environment undo
        // it.
        foreach (var overrideLevel in options.Overrides.Values)
        {
            if (options.MaxVerbosity > overrideLevel)
            {
                options.MaxVerbosity = overrideLevel;
            }
        }

        // GetInt treats zero, negatives and unparsable text as absent. A value of 0 therefore
        // keeps the section or default value instead of disabling anything.
        options.QueueCapacity = GetInt(config, "PEACHLOG_QUEUE_CAPACITY", options.QueueCapacity);

        options.Redis.Enabled = GetBool(config, "PEACHLOG_REDIS_ENABLED", options.Redis.Enabled);
        options.Redis.ConnectionString = GetString(config, "PEACHLOG_REDIS_CONNECTION", options.Redis.ConnectionString);
        options.Redis.MaxLength = GetInt(config, "PEACHLOG_REDIS_MAXLENGTH", options.Redis.MaxLength);

        options.File.Enabled = GetBool(config, "PEACHLOG_FILE_ENABLED", options.File.Enabled);
        options.File.Directory = GetString(config, "PEACHLOG_FILE_DIRECTORY", options.File.Directory)!;
        options.File.MaxFileSizeMb = GetInt(config, "PEACHLOG_FILE_MAX_MB", options.File.MaxFileSizeMb);
        options.File.RetainedFiles = GetInt(config, "PEACHLOG_FILE_RETAINED", options.File.RetainedFiles);

        options.Console.Enabled = GetBool(config, "PEACHLOG_CONSOLE_ENABLED", options.Console.Enabled);
        options.Console.Level = GetLevel(config, "PEACHLOG_CONSOLE_LEVEL", options.Console.Level);
        options.Console.ClassifyByKeyword = GetBool(config, "PEACHLOG_CONSOLE_CLASSIFY", options.Console.ClassifyByKeyword);

        return options;
    }

    static string? GetString(IConfiguration config, string envKey, string? fallback)
    {
        var value = config[envKey];
        // A blank or whitespace-only environment value counts as unset. This is why an empty
        // PEACHLOG_FILE_DIRECTORY still falls back to the configured Directory.
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    static int GetInt(IConfiguration config, string envKey, int fallback) =>
        int.TryParse(config[envKey], out var value) && value > 0 ? value : fallback;

    static bool GetBool(IConfiguration config, string envKey, bool fallback) =>
        bool.TryParse(config[envKey], out var value) ? value : fallback;

    static LogLevel GetLevel(IConfiguration config, string envKey, LogLevel fallback) =>
        Enum.TryParse<LogLevel>(config[envKey], ignoreCase: true, out var value) ? value : fallback;

    // MaxVerbosity is enforced by SetOverride, which clamps any requested level to the
    // MaxVerbosity floor; see SetOverride below.
    private sealed record LevelOverride(LogLevel Level, string? Category);

    public int Version => Volatile.Read(ref _version);

    public LogLevel? OverrideLevel => _override?.Level;
    public string? OverrideCategory => _override?.Category;

    public LogLevel SetOverride(LogLevel level, string? category = null)
    {
        // Clamp to the global verbosity floor: the most verbose level that can be applied is
        // MaxVerbosity itself. Raising MaxVerbosity (settings file / PEACHLOG_MAXVERBOSITY)
        // widens what can be selected.
        if (level < MaxVerbosity)
        {
            level = MaxVerbosity;
        }
        // A whitespace-only category is stored as null, which makes the override global.
        _override = new LevelOverride(level, string.IsNullOrWhiteSpace(category) ? null : category);
        // The version is bumped after the new reference is published. A reader that sees the new
        // version can then also see the new override.
        Interlocked.Increment(ref _version);
        return level;
    }

    public void ClearOverride()
    {
        // Clearing when nothing is set leaves Version unchanged, so watchers of Version see no
        // spurious change.
        if (_override is null)
        {
            return;
        }
        _override = null;
        Interlocked.Increment(ref _version);
    }

    public LogLevel LevelFor(string category)
    {
        // Single snapshot: an override Category scopes it to matching category prefixes;
        // a null Category is global and wins everywhere. Precedence: matching override
        // Category > (MinimumLevel + category-prefix Overrides). LevelFor does NOT apply
        // MaxVerbosity; the floor is enforced once, at SetOverride.
        var ov = _override;
        // A prefix match is a plain StartsWith, so an override Category "Peach" also matches
        // "PeachX.Worker" as well as "Peach.Core". The match ignores case, like the Overrides
        // dictionary.
        if (ov is not null && (ov.Category is null || category.StartsWith(ov.Category, StringComparison.OrdinalIgnoreCase)))
        {
            return ov.Level;
        }

        var result = MinimumLevel;
        // best starts at -1 so an empty-string key, which matches every category, can still be
        // picked. Among matching prefixes the longest wins, whatever order the dictionary yields
        // them in. Example: "Microsoft.AspNetCore.Routing" takes the "Microsoft.AspNetCore" entry
        // (Warning) over a shorter "Microsoft" entry.
        var best = -1;
        foreach (var pair in Overrides)
        {
            if (pair.Key.Length > best && category.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase))
            {
                result = pair.Value;
                best = pair.Key.Length;
            }
        }
        return result;
    }
}

public sealed class RedisSinkOptions
{
    public bool Enabled { get; set; } = true;
    public string? ConnectionString { get; set; }
    public int MaxLength { get; set; } = 50_000;
    public string KeyPrefix { get; set; } = "peachlogs";
}

public sealed class FileSinkOptions
{
    public bool Enabled { get; set; } = true;
    public string Directory { get; set; } = "logs";
    public int MaxFileSizeMb { get; set; } = 50;
    public int RetainedFiles { get; set; } = 7;
}

public sealed class ConsoleCaptureOptions
{
    public bool Enabled { get; set; }
    public LogLevel Level { get; set; } = LogLevel.Information;
    public string Category { get; set; } = "Console";
    public bool ClassifyByKeyword { get; set; } = true;
    public List<string> ErrorKeywords { get; set; } = new()
    {
        "error", "exception", "fail", "fatal", "unhandled", "could not", "unable to"
    };
    public List<string> WarningKeywords { get; set; } = new()
    {
        "warn", "timeout", "timed out", "retry", "retrying", "skipped", "not found"
    };
}
