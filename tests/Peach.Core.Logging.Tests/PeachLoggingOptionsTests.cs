/*
 * Checks PeachLoggingOptions: how Load merges the PeachLogging configuration section with flat
 * PEACHLOG_* keys, how LevelFor picks a level per category from Overrides, and how SetOverride and
 * ClearOverride change levels at runtime and bump Version. Tests on default options rest on its
 * built-in values: Information as MinimumLevel, Debug as MaxVerbosity and Warning for
 * System.Net.Http.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Peach.Core.Logging.Tests;

public sealed class PeachLoggingOptionsTests
{
    // Flat PEACHLOG_* keys in the in-memory configuration stand for environment variables.
    static PeachLoggingOptions Load(Dictionary<string, string?> values) =>
        PeachLoggingOptions.Load(new ConfigurationBuilder().AddInMemoryCollection(values).Build());

    [Fact]
    public void Load_binds_the_section_and_flat_keys_win()
    {
        var options = Load(new()
        {
            ["PeachLogging:AppName"] = "section-app",
            ["PeachLogging:Instance"] = "section-instance",
            ["PeachLogging:MinimumLevel"] = "Warning",
            ["PEACHLOG_APPNAME"] = "flat-app",
            ["PEACHLOG_MINIMUMLEVEL"] = "error",
            ["PEACHLOG_QUEUE_CAPACITY"] = "42"
        });

        // A flat key replaces the section value, while Instance, with no flat key, keeps the
        // section value.
        Assert.Equal("flat-app", options.AppName);
        Assert.Equal("section-instance", options.Instance);
        // The flat level parses regardless of case, so "error" gives Error and beats the section's
        // Warning.
        Assert.Equal(LogLevel.Error, options.MinimumLevel);
        Assert.Equal(42, options.QueueCapacity);
    }

    [Fact]
    public void Load_ignores_blank_and_invalid_flat_values()
    {
        var options = Load(new()
        {
            ["PeachLogging:Instance"] = "section-instance",
            ["PeachLogging:QueueCapacity"] = "7",
            ["PeachLogging:File:MaxFileSizeMb"] = "11",
            ["PEACHLOG_INSTANCE"] = "  ",
            ["PEACHLOG_QUEUE_CAPACITY"] = "0",
            ["PEACHLOG_FILE_MAX_MB"] = "many",
            ["PEACHLOG_MINIMUMLEVEL"] = "Verbose"
        });

        // A blank flat value is ignored rather than clearing the section value.
        Assert.Equal("section-instance", options.Instance);
        // A zero capacity is rejected and the section's 7 stays.
        Assert.Equal(7, options.QueueCapacity);
        Assert.Equal(11, options.File.MaxFileSizeMb);
        // "Verbose" is not a LogLevel name, and the section sets no level, so the default
        // Information remains.
        Assert.Equal(LogLevel.Information, options.MinimumLevel);
    }

    /// <summary>
    /// The clamp only lowers MaxVerbosity (Trace is 0, Critical 5), down to the most verbose of
    /// MinimumLevel and the Overrides levels when one of them is below it.
    /// </summary>
    [Fact]
    public void Load_clamps_max_verbosity_after_the_flat_keys()
    {
        // The flat MinimumLevel is more verbose than the default MaxVerbosity (Debug).
        Assert.Equal(LogLevel.Trace, Load(new() { ["PEACHLOG_MINIMUMLEVEL"] = "Trace" }).MaxVerbosity);
        // The flat MaxVerbosity is less verbose than MinimumLevel.
        Assert.Equal(LogLevel.Information, Load(new() { ["PEACHLOG_MAXVERBOSITY"] = "Critical" }).MaxVerbosity);
        // An Overrides level is a floor too.
        Assert.Equal(LogLevel.Trace, Load(new() { ["PeachLogging:Overrides:App"] = "Trace" }).MaxVerbosity);
    }

    [Fact]
    public void Load_adds_configured_overrides_to_the_built_in_ones()
    {
        var options = Load(new()
        {
            ["PeachLogging:Overrides:microsoft.aspnetcore"] = "Error",
            ["PeachLogging:Overrides:App"] = "Critical"
        });

        // Keys compare without regard to case, so the configured microsoft.aspnetcore is the entry
        // read back as Microsoft.AspNetCore, and App is read back as app.
        Assert.Equal(5, options.Overrides.Count);
        Assert.Equal(LogLevel.Error, options.Overrides["Microsoft.AspNetCore"]);
        Assert.Equal(LogLevel.Critical, options.Overrides["app"]);
        Assert.Equal(LogLevel.Warning, options.Overrides["System.Net.Http"]);
    }

    [Fact]
    public void LevelFor_takes_an_override_prefix_or_the_minimum_level()
    {
        var options = new PeachLoggingOptions();

        // No override prefix matches App.Worker, so the default MinimumLevel applies.
        Assert.Equal(LogLevel.Information, options.LevelFor("App.Worker"));
        // Prefix matching ignores case, so the built-in System.Net.Http entry still applies.
        Assert.Equal(LogLevel.Warning, options.LevelFor("system.net.http.HttpClient"));
    }

    [Fact]
    public void LevelFor_prefers_the_longest_prefix_and_an_empty_key_matches_all()
    {
        var options = new PeachLoggingOptions();
        options.Overrides["Microsoft"] = LogLevel.Error;
        options.Overrides["Microsoft.AspNetCore.Routing"] = LogLevel.Critical;
        options.Overrides[""] = LogLevel.Debug;

        // Hosting gets Warning, not the Error set on Microsoft, so a longer matching prefix wins
        // over a shorter one.
        Assert.Equal(LogLevel.Warning, options.LevelFor("Microsoft.AspNetCore.Hosting"));
        Assert.Equal(LogLevel.Critical, options.LevelFor("Microsoft.AspNetCore.Routing.Matcher"));
        Assert.Equal(LogLevel.Error, options.LevelFor("Microsoft.Other"));
        // An empty key is a prefix of every category, so it replaces MinimumLevel wherever nothing
        // longer matches.
        Assert.Equal(LogLevel.Debug, options.LevelFor("App.Worker"));
    }

    [Fact]
    public void SetOverride_clamps_applies_globally_and_clears()
    {
        var options = new PeachLoggingOptions();

        // Trace is asked for but MaxVerbosity is Debug, so the returned, applied level is Debug.
        Assert.Equal(LogLevel.Debug, options.SetOverride(LogLevel.Trace));
        // With no category the override beats even the built-in Warning for System.Net.Http.
        Assert.Equal(LogLevel.Debug, options.LevelFor("System.Net.Http"));
        Assert.Equal(1, options.Version);

        options.ClearOverride();
        Assert.Equal(LogLevel.Warning, options.LevelFor("System.Net.Http"));
        // Clearing restores per-category levels and bumps Version, but a second clear with nothing
        // set leaves Version at 2.
        Assert.Equal(2, options.Version);
        options.ClearOverride();
        Assert.Equal(2, options.Version);
    }

    [Fact]
    public void SetOverride_with_a_category_scopes_it_by_prefix()
    {
        var options = new PeachLoggingOptions();

        // A category override acts as a case-insensitive prefix, so app covers App.Worker but
        // leaves other categories unchanged.
        Assert.Equal(LogLevel.Error, options.SetOverride(LogLevel.Error, "app"));
        Assert.Equal(LogLevel.Error, options.LevelFor("App.Worker"));
        Assert.Equal(LogLevel.Warning, options.LevelFor("System.Net.Http"));
        Assert.Equal(LogLevel.Information, options.LevelFor("Other"));

        // A whitespace category counts as no category, so Critical reaches every category, and
        // Version counts both calls.
        options.SetOverride(LogLevel.Critical, " ");
        Assert.Equal(LogLevel.Critical, options.LevelFor("Other"));
        Assert.Equal(2, options.Version);
    }
}
