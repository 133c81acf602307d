/*
 * Publishes converted frames through a named shared-memory section that the camera DLL reads. The
 * constructor claims a named event so only one instance in the session produces, then opens the
 * section and writes its 64-byte header. Write converts each BGRA frame to NV12, stores it in one
 * of three slots, then publishes its sequence number. A timer marks the header stopped after 1.5
 * seconds without a frame, and Dispose marks it stopped and releases everything, all under one
 * lock.
 */
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace TelreRen;

/// <summary>
/// Hands NV12 frames to the camera DLL over shared memory.
/// </summary>
public sealed class VirtualCamera : IDisposable
{
    public const int Width = 1280;
    public const int Height = 720;

    private const string MappingName = "TelreRenCameraFrames";
    private const uint Magic = 0x56434D47; // "GMCV"
    private const uint Version = 1;
    private const uint StateStopped = 0;
    private const uint StateActive = 1;
    private const int HeaderBytes = 64;
    private const int Slots = 3;
    /// <summary>
    /// A full Y plane plus a half-size interleaved UV plane: 1280 × 720 × 3 / 2 = 1,382,400 bytes
    /// per slot, so the section spans 64 + 3 × 1,382,400 = 4,147,264 bytes.
    /// </summary>
    private const int FrameBytes = Width * Height * 3 / 2;

    private readonly EventWaitHandle producer;
    private readonly MemoryMappedFile mapping;
    private readonly MemoryMappedViewAccessor view;
    private readonly byte[] nv12 = new byte[FrameBytes];
    private readonly object gate = new();
    private readonly Timer watchdog;
    private long lastInput = Stopwatch.GetTimestamp();

    private int sequence;
    private bool disposed;
    /// <summary>
    /// Sequence at construction, subtracted by FramesWritten to count only this instance's frames.
    /// </summary>
    private int start;

    public int FramesWritten => Volatile.Read(ref sequence) - start;

    public VirtualCamera()
    {
        // created is false when another producer in this session already holds the event.
        producer = new(false, EventResetMode.ManualReset, "Local\\TelreRenCameraProducer", out bool created);
        if (!created)
        {
            producer.Dispose();
            throw new IOException("Another TelreRen window is already producing camera frames.");
        }

        try
        {
            mapping = MemoryMappedFile.CreateOrOpen(MappingName, HeaderBytes + Slots * FrameBytes);
            view = mapping.CreateViewAccessor();
        }
        catch
        {
            mapping?.Dispose();
            producer.Dispose();
            throw;
        }

        // Continue numbering a section that already carries frames. Resetting to
        // zero would strand the DLL, which only re-reads a new sequence number,
        // for as long as this run lasted.
        if (view.ReadUInt32(0) == Magic)
            sequence = view.ReadInt32(16);

        // Header offsets are 0 magic, 4 version, 8 width, 12 height, 16 sequence, 20 state and 24
        // UTC file time. The state is stopped until a new frame arrives.
        view.Write(20, StateStopped);
        view.Write(0, Magic);
        view.Write(4, Version);
        view.Write(8, (uint)Width);
        view.Write(12, (uint)Height);
        view.Write(16, sequence);
        start = sequence;

        // A camera that stops getting frames has to idle on its own.
        watchdog = new Timer(_ =>
        {
            lock (gate)
            {
                if (disposed) return;
                // Write refreshes lastInput. This check runs every 250 ms.
                if (Stopwatch.GetElapsedTime(lastInput).TotalSeconds > 1.5)
                    view.Write(20, StateStopped);
            }
        }, null, 250, 250);
    }

    public void Write(byte[] bgra)
    {
        lock (gate)
        {
            if (disposed) return;
            ConvertBgra(bgra, nv12, Width, Height);
            lastInput = Stopwatch.GetTimestamp();

            int next = sequence + 1;
            // The slot is next mod 3: sequence 7 gives next 8, slot 2, offset 64 + 2 × 1,382,400 =
            // 2,764,864. The uint cast keeps the slot non-negative after the counter wraps.
            view.WriteArray(HeaderBytes + ((uint)next % Slots) * FrameBytes, nv12, 0, nv12.Length);
            view.Write(24, DateTime.UtcNow.ToFileTimeUtc());
            // The frame and timestamp land before the barrier and the sequence after it, so a
            // reader seeing the new number finds the finished frame.
            Thread.MemoryBarrier();
            view.Write(16, next);
            view.Write(20, StateActive);
            Volatile.Write(ref sequence, next);
        }
    }

    public static void ConvertBgra(byte[] input, byte[] output, int width, int height)
    {
        static byte Clip(int value) => (byte)Math.Clamp(value, 0, 255);
        // Each 2 × 2 block shares one chroma pair, so the dimensions must be even. The checked
        // product throws on overflow.
        if (width <= 0
            || height <= 0
            || width % 2 != 0
            || height % 2 != 0
            || input.Length != checked(width * height * 4)
            || output.Length != width * height * 3 / 2)
            throw new ArgumentException("Invalid pixel buffer");

        for (int y = 0; y < height; y += 2)
        {
            for (int x = 0; x < width; x += 2)
            {
                int red = 0, green = 0, blue = 0;
                for (int row = 0; row < 2; row++)
                {
                    for (int col = 0; col < 2; col++)
                    {
                        int source = ((y + row) * width + x + col) * 4;
                        int b = input[source], g = input[source + 1], r = input[source + 2];
                        // Uses the BT.601 limited-range integer formula. White gives (56100 + 128)
                        // >> 8 = 219, plus 16 = 235.
                        output[(y + row) * width + x + col] = Clip(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                        red += r; green += g; blue += b;
                    }
                }

                // At 1280 × 720, x = 4 and y = 2 land at 921,600 + 1,280 + 4 = 922,884, with U
                // there and V next. Any grey block gives U = V = 128.
                int uv = width * height + (y / 2) * width + x;
                int averageRed = red / 4, averageGreen = green / 4, averageBlue = blue / 4;
                output[uv] = Clip(((-38 * averageRed - 74 * averageGreen + 112 * averageBlue + 128) >> 8) + 128);
                output[uv + 1] = Clip(((112 * averageRed - 94 * averageGreen - 18 * averageBlue + 128) >> 8) + 128);
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // The tick callback re-checks disposed under this lock, so it cannot touch the view
            // once it is released.
            watchdog.Dispose();
            view.Write(20, StateStopped);
            view.Dispose();
            mapping.Dispose();
            producer.Dispose();
        }
    }
}
