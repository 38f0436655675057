using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Peach.Core.Logging;

// Shows the library as an application uses it: settings from the environment, levels per
// category, a runtime override, and events through the queue as JSON lines.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- CATEGORY...");
    return 2;
}

var config = new ConfigurationBuilder().AddEnvironmentVariables().Build();
var options = PeachLoggingOptions.Load(config);
Console.WriteLine($"minimum: {options.MinimumLevel}, max verbosity: {options.MaxVerbosity}, queue capacity: {options.QueueCapacity}");

foreach (var category in args)
{
    Console.WriteLine($"{category}: {options.LevelFor(category)}");
}

var applied = options.SetOverride(LogLevel.Trace, args[0]);
Console.WriteLine($"override Trace on {args[0]}: applied {applied}, now {options.LevelFor(args[0])}, version {options.Version}");
options.ClearOverride();

var queue = new PeachLogQueue(options);
foreach (var category in args)
{
    queue.Write(new PeachLogEvent(DateTimeOffset.UtcNow, options.LevelFor(category), category, $"hello from {category}"));
}
queue.Complete();

await foreach (var logEvent in queue.Reader.ReadAllAsync())
{
    Console.WriteLine(PeachLogSerializer.Serialize(logEvent));
}
Console.WriteLine($"dropped: {queue.TakeDroppedCount()}");
return 0;
