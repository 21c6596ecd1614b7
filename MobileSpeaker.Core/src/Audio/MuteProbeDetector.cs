/*
 * Detects a 997 Hz tone by correlating the first 16-bit sample of each 4-byte frame with a sine
 * and a cosine over 480-sample blocks.
 */
using System.Buffers.Binary;
using MobileSpeaker.Core.Protocol;

namespace MobileSpeaker.Core.Audio;

public sealed class MuteProbeDetector
{
    public const double Frequency = 997;
    private int samples, matchingBlocks;
    private double real, imaginary;
    public bool Detected => matchingBlocks >= 3;
    public void Add(ReadOnlySpan<byte> stereo48k)
    {
        for (int offset = 0; offset + 3 < stereo48k.Length; offset += 4)
        {
            double value = BinaryPrimitives.ReadInt16LittleEndian(stereo48k[offset..]) / 32768.0;
            double angle = 2 * Math.PI * Frequency * samples / Wire.SampleRate;
            real += value * Math.Cos(angle);
            imaginary += value * Math.Sin(angle);
            if (++samples >= 480)
            {
                // Twice the correlation magnitude divided by the block length estimates tone
                // amplitude; blocks above 0.0005 count, and any three, consecutive or not, make
                // Detected permanently true.
                if (2 * Math.Sqrt(real * real + imaginary * imaginary) / samples > 0.0005) matchingBlocks++;
                samples = 0; real = imaginary = 0;
            }
        }
    }
}
