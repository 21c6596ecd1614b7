/*
 * Converts captured PCM of any validated layout into 16-bit little-endian stereo at the wire
 * sample rate. Each call decodes every frame to floats, downmixes through per-channel left and
 * right weights built once from the channel count and mask, resamples only when rates differ, then
 * quantises to Int16. The returned span aliases a buffer that the next call reuses, and the
 * running frame counters let callers compare input with output.
 */
using System.Buffers.Binary;
using MobileSpeaker.Core.Protocol;
using NAudio.Dsp;

namespace MobileSpeaker.Core.Audio;

public readonly record struct AudioFormat(int SampleRate, int Channels, int Bits, bool Float, uint ChannelMask = 0)
{
    public int BlockAlign => Channels * Bits / 8;
    public void Validate()
    {
        if (SampleRate is < 8000 or > 384000 || Channels is < 1 or > 32 || Float && Bits != 32 || !Float && Bits is not 8 and not 16 and not 24 and not 32) throw new NotSupportedException("Unsupported output format.");
    }
}

public sealed class PcmConverter
{
    private readonly AudioFormat format;
    private readonly WdlResampler? resampler;
    private readonly float[] left, right;
    private float[] output = [];
    private byte[] pcm = [];
    public long InputFrames { get; private set; }
    public long OutputFrames { get; private set; }
    public PcmConverter(AudioFormat format)
    {
        format.Validate();
        this.format = format;
        (left, right) = Matrix(format.Channels, format.ChannelMask);
        if (format.SampleRate != Wire.SampleRate)
        {
            resampler = new();
            resampler.SetMode(true, 2, false, 64, 32);
            // In feed mode the caller states how many input frames it supplies, which is why
            // Convert passes the input frame count to both prepare and output.
            resampler.SetFeedMode(true);
            resampler.SetRates(format.SampleRate, Wire.SampleRate);
        }
    }
    public ReadOnlySpan<byte> Convert(ReadOnlySpan<byte> source)
    {
        if (source.Length % format.BlockAlign != 0) throw new ArgumentException("Incomplete input frame.");
        int frames = source.Length / format.BlockAlign;
        // Capping a batch at half a second of input bounds how large the reused buffers can grow.
        if (frames > format.SampleRate / 2) throw new ArgumentException("Capture batch too large.");
        // Output estimate plus 32 frames of slack; for a 2:1 upsample, 100 input frames allow 200
        // + 32 = 232 output frames.
        int maxOut = (int)Math.Ceiling((double)frames * Wire.SampleRate / format.SampleRate) + 32;
        if (output.Length < maxOut * 2) output = new float[maxOut * 2];
        float[] target = output; int offset = 0;
        // Without a resampler the mix is written straight into output at offset 0; with one, the
        // mix goes into the resampler's own input buffer and ResampleOut fills output.
        resampler?.ResamplePrepare(frames, 2, out target, out offset);
        for (int frame = 0; frame < frames; frame++)
        {
            float mixedLeft = 0, mixedRight = 0;
            for (int channel = 0; channel < format.Channels; channel++)
            {
                float sample = Sample(source.Slice(frame * format.BlockAlign + channel * format.Bits / 8, format.Bits / 8));
                mixedLeft += sample * left[channel]; mixedRight += sample * right[channel];
            }
            target[offset + frame * 2] = mixedLeft; target[offset + frame * 2 + 1] = mixedRight;
        }
        int outFrames = resampler?.ResampleOut(output, 0, frames, maxOut, 2) ?? frames;
        if (pcm.Length < outFrames * 4) pcm = new byte[outFrames * 4];
        // The pcm buffer only grows, so the span stays valid just until the next Convert call.
        for (int i = 0; i < outFrames * 2; i++) BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2, 2), ToInt16(output[i]));
        InputFrames += frames; OutputFrames += outFrames;
        return pcm.AsSpan(0, outFrames * 4);
    }
    /// <summary>
    /// A full-scale -1 gives -32768, while +1 would give 32768 and is clamped to 32767; 0.5 gives
    /// 16384, and NaN or infinity gives 0.
    /// </summary>
    public static short ToInt16(float value) => (short)Math.Clamp((int)MathF.Round(float.IsFinite(value) ? Math.Clamp(value, -1, 1) * 32768 : 0), short.MinValue, 32767);
    private float Sample(ReadOnlySpan<byte> bytes)
    {
        // 8-bit samples are unsigned with 128 as zero; 24-bit samples are assembled into the low
        // three bytes, then shifted left and arithmetically right by 8 to extend the sign.
        float value = format.Float ? BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(bytes)) : format.Bits switch
        {
            8 => (bytes[0] - 128) / 128f,
            16 => BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32768f,
            24 => (((bytes[0] | bytes[1] << 8 | bytes[2] << 16) << 8) >> 8) / 8388608f,
            32 => BinaryPrimitives.ReadInt32LittleEndian(bytes) / 2147483648f,
            _ => throw new NotSupportedException()
        };
        // Float input can exceed ±1 or be non-finite, so it is clamped or zeroed before mixing.
        return float.IsFinite(value) ? Math.Clamp(value, -1, 1) : 0;
    }
    /// <summary>
    /// Mono feeds both sides at full weight and stereo passes straight through; wider layouts map
    /// channel n to the nth set bit of the mask, counted from the lowest.
    /// </summary>
    private static (float[] Left, float[] Right) Matrix(int channels, uint mask)
    {
        float[] left = new float[channels], right = new float[channels];
        if (channels == 1) { left[0] = right[0] = 1; return (left, right); }
        if (channels == 2) { left[0] = right[1] = 1; return (left, right); }
        uint[] flags = mask == 0 ? [] : [.. Enumerable.Range(0, 32).Where(i => (mask & (1u << i)) != 0).Select(i => 1u << i)];
        for (int channel = 0; channel < channels; channel++)
        {
            // Channels beyond the mask's set bits fall back to 0x1 and 0x2 for the first two and
            // 0x4 for the rest, which reaches both sides.
            uint flag = channel < flags.Length ? flags[channel] : channel < 2 ? 1u << channel : 4;
            // Flag 0x8 is dropped, 0x1 and 0x2 go fully to one side, the listed flags go to one
            // side at 0.7071, and any other flag feeds both sides.
            if (flag is 0x8) continue;
            if (flag == 0x1) left[channel] = 1;
            else if (flag == 0x2) right[channel] = 1;
            else if (flag is 0x10 or 0x40 or 0x200 or 0x1000 or 0x8000) left[channel] = .7071068f;
            else if (flag is 0x20 or 0x80 or 0x400 or 0x4000 or 0x20000) right[channel] = .7071068f;
            else left[channel] = right[channel] = .7071068f;
        }
        // Each side is divided by its weight sum when that sum exceeds 1; with mask 0x3F the left
        // sum is 1 + 0.7071 + 0.7071 ≈ 2.414, so every left weight is divided by that.
        float leftWeight = Math.Max(1, left.Sum()), rightWeight = Math.Max(1, right.Sum());
        for (int i = 0; i < channels; i++) { left[i] /= leftWeight; right[i] /= rightWeight; }
        return (left, right);
    }
}
