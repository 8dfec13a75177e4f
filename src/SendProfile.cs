/*
 * Stores one saved listener target: host, port, timeout in seconds, retry choice and last use
 * time, defaulting to localhost port 2575, 30 seconds, retry on.
 */
namespace WelviRo;

/// <summary>
/// Saved profile for a target HL7 listener endpoint
/// </summary>
public sealed class SendProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 2575;
    public int TimeoutSeconds { get; set; } = 30;
    public bool RetryOnFailure { get; set; } = true;
    public DateTime LastUsed { get; set; } = DateTime.UtcNow;
}
