namespace TelreRen;

public sealed record AudioChunk(int Index, double Start, float[] Samples) {
    /// <summary>
    /// Length at 16000 samples per second: 32000 samples give 2.0.
    /// </summary>
    public double Seconds => Samples.Length / 16000d;
    public double Rms { get; } = AudioCapture.RmsOf(Samples);
    /// <summary>
    /// RMS below 0.003 counts as silence.
    /// </summary>
    public bool Silent => Rms < 0.003;

    public byte[] Wav() => AudioCapture.EncodeWav(Samples);
}
