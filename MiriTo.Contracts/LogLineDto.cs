/*
 * One log line: a UTC timestamp taken at creation by default, a level and text.
 */
namespace MiriTo.Contracts;

public sealed class LogLineDto
{
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public LogLevel Level { get; set; } = LogLevel.Info;
    public string Text { get; set; } = "";
}
