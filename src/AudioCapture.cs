using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace TelreRen;

// NAudio 3 marks WasapiCapture obsolete in favour of WasapiRecorder; the classic capture still works and
// hands over the device's own mix format, which Resampler below turns into 16 kHz mono.
#pragma warning disable CS0618

/// <summary>
/// The microphone and, when asked, the meeting's sound (WASAPI loopback of the default output),
/// mixed to 16 kHz mono and cut into numbered chunks. Each chunk begins with the last
/// <c>overlapSeconds</c> of the one before, so a word cut in two is heard whole once.
/// </summary>
public sealed class AudioCapture : IAudioSource
{
    const int Rate = 16000;
    readonly bool includeSystem;
    readonly bool reconnect;
    readonly int chunkSamples;
    readonly int overlapSamples;
    readonly object gate = new();
    readonly List<float> current = [];
    readonly Queue<float> system = new();
    MMDeviceEnumerator? devices;
    WasapiCapture? mic;
    WasapiCapture? loopback;
    int index;
    // Samples of `current` that the previous chunk already carried (the overlap).
    int kept;
    long captured;
    double chunkStart;
    volatile bool paused;
    volatile bool stopping;

    public event Action<AudioChunk>? Chunk;
    public event Action<string, Exception>? Problem;

    /// <summary>The microphone drives the timeline: meeting audio rides on it.</summary>
    public double Seconds { get { lock (gate) return captured / (double)Rate; } }

    public AudioCapture(bool includeSystem, double chunkSeconds, double overlapSeconds, bool reconnect)
    {
        this.includeSystem = includeSystem;
        this.reconnect = reconnect;
        chunkSamples = Math.Max(Rate, (int)(chunkSeconds * Rate));
        overlapSamples = Math.Clamp((int)(overlapSeconds * Rate), 0, chunkSamples / 2);
    }

    public Task StartAsync() => Task.Run(() =>
    {
        devices ??= new MMDeviceEnumerator();
        if (!Open(true))
            throw new AiException("mic", L.T(
                "No encontramos un micrófono disponible. Conecta uno o revisa los permisos de micrófono de Windows.",
                "We could not find an available microphone. Connect one or check the Windows microphone permissions."));
        if (includeSystem && !Open(false)) Problem?.Invoke("system-lost", null!);
    });

    public async Task PauseAsync()
    {
        paused = true;
        await Task.WhenAll(StopAndWait(mic), StopAndWait(loopback));
        Emit(Flush());
    }

    public Task ResumeAsync() => Task.Run(() =>
    {
        paused = false;
        foreach (var (capture, isMic) in new[] { (mic, true), (loopback, false) })
        {
            if (capture == null) continue;
            // The device may have gone away while paused: that is the same as losing it now.
            try { capture.StartRecording(); }
            catch (Exception e) when (e is COMException or InvalidOperationException or ObjectDisposedException) { Lost(isMic, e); }
        }
    });

    public async Task StopAsync()
    {
        stopping = true;
        // The last buffers arrive until the capture reports it has stopped; they belong to the final chunk.
        await Task.WhenAll(StopAndWait(mic), StopAndWait(loopback));
        Emit(Flush());
    }

    public void Dispose()
    {
        stopping = true;
        Interlocked.Exchange(ref mic, null)?.Dispose();
        Interlocked.Exchange(ref loopback, null)?.Dispose();
        Interlocked.Exchange(ref devices, null)?.Dispose();
    }

    static async Task StopAndWait(WasapiCapture? capture)
    {
        if (capture == null || capture.CaptureState != CaptureState.Capturing) return;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        capture.RecordingStopped += (_, _) => done.TrySetResult();
        try { capture.StopRecording(); }
        catch (Exception e) when (e is COMException or InvalidOperationException or ObjectDisposedException) { return; }
        await Task.WhenAny(done.Task, Task.Delay(2000));
    }

    bool Open(bool isMic)
    {
        WasapiCapture? capture = null;
        try
        {
            capture = isMic
                ? new WasapiCapture(devices!.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications), true, 100)
                : new WasapiLoopbackCapture(devices!.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia));
            var rate = new Resampler(capture.WaveFormat);
            var self = capture;
            capture.DataAvailable += (_, e) =>
            {
                var samples = rate.Convert(e.BufferSpan);
                if (isMic) Emit(OnMic(samples)); else OnSystem(samples);
            };
            // A normal stop has no exception; one with an exception means the device went away.
            capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null && ReferenceEquals(self, isMic ? mic : loopback)) Lost(isMic, e.Exception);
            };
            if (!paused) capture.StartRecording();
            var old = isMic ? Interlocked.Exchange(ref mic, capture) : Interlocked.Exchange(ref loopback, capture);
            old?.Dispose();
            return true;
        }
        catch (Exception e) when (e is COMException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
        {
            capture?.Dispose();
            return false;
        }
    }

    void Lost(bool isMic, Exception error)
    {
        if (stopping) return;
        Problem?.Invoke(isMic ? "mic-lost" : "system-lost", error);
        if (reconnect) _ = Task.Run(() => Reconnect(isMic, error));
        else if (isMic) Problem?.Invoke("failed", error);
    }

    /// <summary>Tries the default device again every 2 s for half a minute; a microphone that never
    /// comes back ends the recording, the meeting audio is simply left out.</summary>
    async Task Reconnect(bool isMic, Exception error)
    {
        for (var attempt = 0; attempt < 15; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            if (stopping) return;
            if (Open(isMic))
            {
                Problem?.Invoke(isMic ? "mic-restored" : "system-restored", null!);
                return;
            }
        }
        if (isMic && !stopping) Problem?.Invoke("failed", error);
    }

    List<AudioChunk> OnMic(float[] samples)
    {
        var ready = new List<AudioChunk>();
        lock (gate)
        {
            if (paused) return ready;
            foreach (var sample in samples)
            {
                var s = system.Count > 0 ? sample + system.Dequeue() : sample;
                current.Add(Math.Clamp(s, -1f, 1f));
                captured++;
                if (current.Count >= chunkSamples) ready.Add(Cut(overlapSamples));
            }
        }
        return ready;
    }

    void OnSystem(float[] samples)
    {
        lock (gate)
        {
            if (paused) return;
            foreach (var s in samples) system.Enqueue(s);
            // The two devices run on their own clocks: at most a second of meeting audio waits for the mic.
            while (system.Count > Rate) system.Dequeue();
        }
    }

    /// <summary>Cuts the chunk so far, keeping its last <paramref name="keep"/> samples for the next one.</summary>
    AudioChunk Cut(int keep)
    {
        var chunk = new AudioChunk(index++, chunkStart, current.ToArray());
        keep = Math.Min(keep, current.Count);
        current.RemoveRange(0, current.Count - keep);
        kept = keep;
        chunkStart = (captured - keep) / (double)Rate;
        return chunk;
    }

    /// <summary>Sends what is left (half a second at least) at a pause or the stop.</summary>
    List<AudioChunk> Flush()
    {
        lock (gate)
        {
            system.Clear();
            if (current.Count - kept < Rate / 2) return [];
            var chunk = Cut(0);
            return [chunk];
        }
    }

    void Emit(List<AudioChunk> ready)
    {
        foreach (var chunk in ready) Chunk?.Invoke(chunk);
    }

    public static double RmsOf(float[] samples)
    {
        if (samples.Length == 0) return 0;
        double sum = 0;
        foreach (var s in samples) sum += (double)s * s;
        return Math.Sqrt(sum / samples.Length);
    }

    /// <summary>16 kHz, mono, 16-bit PCM in a RIFF/WAVE file.</summary>
    public static byte[] EncodeWav(float[] samples)
    {
        var data = samples.Length * 2;
        using var stream = new MemoryStream(44 + data);
        using (var w = new BinaryWriter(stream))
        {
            w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(data);
            foreach (var s in samples) w.Write((short)Math.Round(Math.Clamp(s, -1f, 1f) * short.MaxValue));
        }
        return stream.ToArray();
    }

    /// <summary>The device's format (float or 16/24/32-bit PCM, any channels and rate) to 16 kHz mono,
    /// by linear interpolation carried across buffers.</summary>
    sealed class Resampler(WaveFormat format)
    {
        readonly double step = format.SampleRate / (double)Rate;
        readonly bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || format is WaveFormatExtensible x && x.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
        readonly int bytes = format.BitsPerSample / 8;
        readonly int channels = Math.Max(1, (int)format.Channels);
        // Next output position, in input samples since the start; `offset` is where this buffer begins.
        double next;
        long offset;
        float last;

        public float[] Convert(ReadOnlySpan<byte> buffer)
        {
            var frames = buffer.Length / (bytes * channels);
            if (frames == 0) return [];
            var mono = new float[frames];
            for (var f = 0; f < frames; f++)
            {
                float sum = 0;
                for (var c = 0; c < channels; c++) sum += Sample(buffer.Slice((f * channels + c) * bytes, bytes));
                mono[f] = sum / channels;
            }
            var output = new List<float>((int)(frames / step) + 1);
            while (true)
            {
                var at = next - offset;
                var i = (int)Math.Floor(at);
                if (i + 1 >= frames) break;
                var a = i < 0 ? last : mono[i];
                output.Add(a + (mono[i + 1] - a) * (float)(at - i));
                next += step;
            }
            offset += frames;
            last = mono[^1];
            return [.. output];
        }

        float Sample(ReadOnlySpan<byte> b) => bytes switch
        {
            4 when isFloat => BitConverter.ToSingle(b),
            2 => BitConverter.ToInt16(b) / 32768f,
            3 => (b[0] | b[1] << 8 | (sbyte)b[2] << 16) / 8388608f,
            4 => BitConverter.ToInt32(b) / 2147483648f,
            _ => 0,
        };
    }
}
