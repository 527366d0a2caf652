// Stand-in for the Godot engine (stubs/Godot): audio buses, streams that know their length, and players that play
// silently in frame time, reporting Playing and emitting Finished when the stream's length has elapsed.
using System.Buffers.Binary;

namespace Godot;

public static partial class AudioServer
{
    /// <summary>
    /// Only these four bus names exist here, whatever the project's bus layout says; Godot builds
    /// its buses from the project's audio bus layout.
    /// </summary>
    static readonly string[] s_BusNames = { "Master", "Music", "SFX", "Ambient" };
    static readonly float[] s_BusVolumes = new float[s_BusNames.Length];

    public static int GetBusIndex(StringName busName) => System.Array.IndexOf(s_BusNames, busName.ToString());
    /// <summary>
    /// A bus index out of range throws an IndexOutOfRangeException here, while Godot reports an
    /// error and returns 0.
    /// </summary>
    public static float GetBusVolumeDb(int busIdx) => s_BusVolumes[busIdx];
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => s_BusVolumes[busIdx] = volumeDb;

    internal static void Reset() => System.Array.Clear(s_BusVolumes);
}

public partial class AudioStream : Resource
{
    internal double m_Length;

    public double GetLength() => m_Length;

    internal virtual bool Looping => false;

    /// <summary>OGG Vorbis: the last page's granule position over the identification header's sample rate.</summary>
    internal static double OggLength(byte[] data)
    {
        int first = data.AsSpan().IndexOf("OggS"u8);
        int last = data.AsSpan().LastIndexOf("OggS"u8);
        if (first < 0 || data.Length < first + 28)
            return 0;
        int packet = first + 27 + data[first + 26];
        if (data.Length < packet + 16 || data[packet] != 1)
            return 0;
        int sampleRate = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(packet + 12));
        long granule = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(last + 6));
        return sampleRate > 0 && granule > 0 ? (double)granule / sampleRate : 0;
    }

    /// <summary>MP3: the MPEG audio frames counted after any ID3v2 tag, each 1152 (MPEG-1) or 576 samples.</summary>
    internal static double Mp3Length(byte[] data)
    {
        int[] bitratesV1 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        int[] bitratesV2 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
        int[] rates = { 44100, 48000, 32000 };
        int position = 0;
        if (data.Length > 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3')
            position = 10 + ((data[6] & 0x7F) << 21 | (data[7] & 0x7F) << 14 | (data[8] & 0x7F) << 7 | (data[9] & 0x7F));
        double seconds = 0;
        while (position + 4 <= data.Length)
        {
            if (data[position] != 0xFF || (data[position + 1] & 0xE0) != 0xE0)
            {
                position++;
                continue;
            }
            int version = (data[position + 1] >> 3) & 3; // 3: MPEG-1, 2: MPEG-2, 0: MPEG-2.5
            int bitrateIndex = data[position + 2] >> 4, rateIndex = (data[position + 2] >> 2) & 3;
            if (version == 1 || ((data[position + 1] >> 1) & 3) != 1 || bitrateIndex is 0 or 15 || rateIndex == 3)
            {
                position++;
                continue;
            }
            int sampleRate = rates[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
            int samples = version == 3 ? 1152 : 576;
            int bitrate = (version == 3 ? bitratesV1 : bitratesV2)[bitrateIndex] * 1000;
            int padding = (data[position + 2] >> 1) & 1;
            position += samples / 8 * bitrate / sampleRate + padding;
            seconds += (double)samples / sampleRate;
        }
        return seconds;
    }
}

public partial class AudioStreamOggVorbis : AudioStream
{
    public bool Loop { get; set; }
    internal override bool Looping => Loop;
}

public partial class AudioStreamMP3 : AudioStream
{
    public bool Loop { get; set; }
    internal override bool Looping => Loop;
}

/// <summary>The playback position of one player, advanced each frame.</summary>
internal sealed class Playback
{
    public bool Playing;
    double m_Position;

    public void Play(AudioStream stream, float from)
    {
        Playing = stream != null;
        m_Position = from;
    }

    /// <summary>True when a non-looping stream has just ended.</summary>
    public bool Advance(AudioStream stream, double delta)
    {
        if (!Playing || stream == null)
            return false;
        m_Position += delta;
        if (m_Position < stream.GetLength())
            return false;
        if (stream.Looping && stream.GetLength() > 0)
        {
            m_Position %= stream.GetLength();
            return false;
        }
        Playing = false;
        return true;
    }
}

public partial class AudioStreamPlayer : Node
{
    readonly Playback m_Playback = new();

    public AudioStream Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public bool Playing => m_Playback.Playing;
    public event Action Finished;

    public void Play(float fromPosition = 0f) => m_Playback.Play(Stream, fromPosition);
    public void Stop() => m_Playback.Playing = false;

    private protected override void InternalProcess(double delta)
    {
        if (m_Playback.Advance(Stream, delta))
            EmitSignalTo("finished", Finished);
    }
}

public partial class AudioStreamPlayer2D : Node2D
{
    readonly Playback m_Playback = new();

    public AudioStream Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public float MaxDistance { get; set; } = 2000f;
    public float Attenuation { get; set; } = 1f;
    public float PanningStrength { get; set; } = 1f;
    public bool Playing => m_Playback.Playing;
    public event Action Finished;

    public void Play(float fromPosition = 0f) => m_Playback.Play(Stream, fromPosition);
    public void Stop() => m_Playback.Playing = false;

    private protected override void InternalProcess(double delta)
    {
        if (m_Playback.Advance(Stream, delta))
            EmitSignalTo("finished", Finished);
    }
}
