namespace TelreRen;

/// <summary>
/// Captures one audio stream; chunks go out through the <see cref="Chunk"/> event.
/// </summary>
public interface IAudioSource : IDisposable
{
    event Action<AudioChunk>? Chunk;
    event Action<string, Exception>? Problem;
    /// <summary>
    /// Seconds of audio captured so far.
    /// </summary>
    double Seconds { get; }

    Task StartAsync();
    Task PauseAsync();
    Task ResumeAsync();
    Task StopAsync();
}
