/*
 * Tests FskDetection by building call-data messages, turning them into Bell 202 sample bursts and
 * checking the decoded number through DetectSamples, DetectFile and Detect. Message frames the
 * bytes and Burst modulates them. WriteFile and WavHeader wrap samples into temporary WAV or
 * headerless files. Failures must give -1, or an empty string from Detect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CalreVio;
using Xunit;

public class FskDetectionTests
{
    // A Bell 202 burst: 300 alternating bits from 0, 180 marks, each byte as a start bit, 8 bits
    // LSB first and a stop bit, four marks; 400 zero samples before and 800 after. Sample i
    // carries bit floor((i + shift) * 1200 / 8000), a phase-continuous sine of peak 3000
    // from phase 0.
    static short[] Burst(byte[] message, int shift = 0)
    {
        var bits = Enumerable.Range(0, 300).Select(i => i & 1).Concat(Enumerable.Repeat(1, 180)).ToList();
        foreach (byte b in message)
        {
            bits.Add(0);
            for (int k = 0; k < 8; k++) bits.Add((b >> k) & 1);
            bits.Add(1);
        }
        bits.AddRange(Enumerable.Repeat(1, 4));
        var samples = new List<short>(new short[400]);
        double phase = 0;
        // The loop stops when the bit index passes the last bit. At 1200/8000 = 0.15 bit per
        // sample, bit 0 fills samples 0–6 with shift 0 but only 0–4 with shift 2, so the shift
        // moves where bit edges fall.
        for (int i = 0; (i + shift) * 1200 / 8000 < bits.Count; i++)
        {
            // The phase accumulates across samples, so switching between 1200 Hz (mark, 1) and
            // 2200 Hz (space, 0) leaves no jump in the waveform.
            phase += 2 * Math.PI * (bits[(i + shift) * 1200 / 8000] == 1 ? 1200 : 2200) / 8000;
            samples.Add((short)Math.Round(3000 * Math.Sin(phase)));
        }
        samples.AddRange(new short[800]);
        return samples.ToArray();
    }

    // MDMF (0x80) or SDMF (0x04) with the date 12131401, the number and a checksum byte.
    static byte[] Message(bool mdmf, string number)
    {
        var m = new List<byte> { (byte)(mdmf ? 0x80 : 0x04), 0 };
        if (mdmf) m.AddRange(new byte[] { 0x01, 8 });
        m.AddRange(Encoding.ASCII.GetBytes("12131401"));
        if (mdmf) m.AddRange(new byte[] { 0x02, (byte)number.Length });
        m.AddRange(Encoding.Latin1.GetBytes(number));
        // The length counts the bytes after type and length. For MDMF with ten digits that is 2 +
        // 8 + 2 + 10 = 22.
        m[1] = (byte)(m.Count - 2);
        // The checksum is the negated sum truncated to a byte, so all bytes including it sum to 0
        // mod 256.
        m.Add((byte)-m.Sum(b => b));
        return m.ToArray();
    }

    static string Decode(short[] samples)
    {
        var sb = new StringBuilder();
        // A return of 0 means success; only then is the decoded text compared.
        Assert.Equal(0, new FskDetection().DetectSamples(samples, samples.Length, sb));
        return sb.ToString();
    }

    static string WriteFile(byte[] header, short[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        // The 16-bit samples are copied as raw bytes in the platform's byte order.
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, header.Concat(bytes).ToArray());
        return path;
    }

    // RIFF/WAVE with an optional chunk before the data chunk.
    static byte[] WavHeader(int dataBytes, byte[] chunk)
    {
        var h = new List<byte>();
        h.AddRange(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts the four-byte form type, the extra chunk, the eight-byte data
        // header and the data.
        h.AddRange(BitConverter.GetBytes(4 + chunk.Length + 8 + dataBytes));
        h.AddRange(Encoding.ASCII.GetBytes("WAVE"));
        h.AddRange(chunk);
        h.AddRange(Encoding.ASCII.GetBytes("data"));
        h.AddRange(BitConverter.GetBytes(dataBytes));
        return h.ToArray();
    }

    static readonly short[] Mdmf = Burst(Message(true, "5551234567"));

    [Fact]
    public void DetectFileDecodesWav()
    {
        byte[] fmt = { 0x66, 0x6d, 0x74, 0x20, 16, 0, 0, 0, 1, 0, 1, 0, 0x40, 0x1f, 0, 0, 0x80, 0x3e, 0, 0, 2, 0, 16, 0 };
        string path = WriteFile(WavHeader(Mdmf.Length * 2, fmt), Mdmf);
        var sb = new StringBuilder();
        Assert.Equal(0, new FskDetection().DetectFile(path, sb));
        Assert.Equal("5551234567", sb.ToString());
        Assert.Equal("5551234567", new FskDetection().Detect(path));
    }

    [Fact]
    public void DetectSamplesDecodesBuffer()
    {
        Assert.Equal("5551234567", Decode(Mdmf));
        // A louder burst with one sample repeated makes a flat step of 0 that a preamble slip
        // hands to the classifier as its first step.
        short[] held = Burst(Message(true, "5551234567"), shift: 1).Select(s => (short)(s * 2)).ToArray();
        // Index 456 is tone sample 56, which still lies in the alternating preamble.
        held[456] = held[455];
        Assert.Equal("5551234567", Decode(held));
    }

    [Fact]
    public void UnreadableInputFails()
    {
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // A missing file yields -1 from DetectFile and an empty string from Detect.
        Assert.Equal(-1, new FskDetection().DetectFile(missing, new StringBuilder()));
        Assert.Equal("", new FskDetection().Detect(missing));
        // A null buffer also yields -1.
        Assert.Equal(-1, new FskDetection().DetectSamples(null, 10, new StringBuilder()));
    }

    [Fact]
    public void ReadsPaddedWavChunkAndRawFile()
    {
        byte[] odd = { 0x4c, 0x49, 0x53, 0x54, 3, 0, 0, 0, 1, 2, 3, 0 };
        Assert.Equal("5551234567", new FskDetection().Detect(WriteFile(WavHeader(Mdmf.Length * 2, odd), Mdmf)));
        // The same samples with no header at all must be read as raw PCM.
        Assert.Equal("5551234567", new FskDetection().Detect(WriteFile(new byte[0], Mdmf)));
    }

    [Fact]
    public void MessageBytesSelectLayoutAndPrintable()
    {
        byte[] other = Message(true, "5551234567");
        // Changing the type byte also breaks the checksum, and the expected output is empty.
        other[0] = 0x81;
        Assert.Equal("", Decode(Burst(other)));
        // The test expects bytes 0x01 and 0x80 to come out as '*' and '#'.
        Assert.Equal("5*#7", Decode(Burst(Message(true, "5\u0001\u00807"))));
    }

    [Fact]
    public void SdmfReturnsNumberAlone()
    {
        // SDMF carries the date and number with no parameter headers, yet only the number is
        // expected.
        Assert.Equal("2125550199", Decode(Burst(Message(false, "2125550199"))));
    }

    [Fact]
    public void PreambleSlipsMoveBaudFrame()
    {
        // With shift 2 the burst starts partway into a bit.
        Assert.Equal("5551234567", Decode(Burst(Message(true, "5551234567"), shift: 2)));
    }
}
