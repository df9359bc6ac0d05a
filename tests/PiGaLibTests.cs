using System;
using System.IO;
using System.Linq;
using MML2P6FMDRV;
using Xunit;

namespace PiGaLibTests
{
  public class PiGaLibTests : IDisposable
  {
    // At 19200 samples a second and 1200 bps a bit is 16 samples, and a byte 12 bits: a start
    // bit, 8 data bits and 3 stop bits. The leader is 3.4 s and the trailer 0.08 s of 1-bits.
    const int Header = 44, Bit = 16, Byte = 12 * Bit, Leader = 4080 * Bit, Trailer = 96 * Bit;

    // The timing handed to makewav: a leader of 1 s, a trailer of 0.5 s, a BASIC gap of 0.25 s
    // and 2 stop bits, so a byte is 11 bits.
    const int OptLeader = 1200 * Bit, OptTrailer = 600 * Bit, OptGap = 300 * Bit, OptByte = 11 * Bit;

    static readonly byte[] TapeHeader = { 0x1f, 0xa6, 0xde, 0xba, 0xcc, 0x13, 0x7d, 0x74 };

    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public PiGaLibTests()
    {
      Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
      Directory.Delete(dir, true);
    }

    string At(string name)
    {
      return Path.Combine(dir, name);
    }

    string Source(params byte[] data)
    {
      File.WriteAllBytes(At("in.p6"), data);
      return At("in.p6");
    }

    static PiGaLib.CustomOpt Opt()
    {
      return new PiGaLib.CustomOpt()
      {
        bps = 1200,
        rate = 19200,
        hmark = 1.0f,
        smark = 0.25f,
        lastpi = 0.5f,
        sbit = 2,
        rev = true
      };
    }

    // Reads a written WAV after checking that its RIFF size and data size match its length.
    byte[] Wav(string name)
    {
      var wav = File.ReadAllBytes(At(name));
      Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
      Assert.Equal(wav.Length - Header, BitConverter.ToInt32(wav, 40));
      return wav;
    }

    // Decodes the byte whose start bit begins at sample pos, at 1200 bps: with the waveform
    // inverted, the second quarter of a 1-bit is low and that of a 0-bit high.
    static int ByteAt(byte[] wav, int pos)
    {
      int value = 0;
      for (int b = 0; b < 8; b++)
      {
        if (wav[pos + Bit * (1 + b) + Bit / 4] == 0)
        {
          value |= 1 << b;
        }
      }
      return value;
    }

    static byte[] Bytes(byte value, int count, params byte[] tail)
    {
      return Enumerable.Repeat(value, count).Concat(tail).ToArray();
    }

    [Fact]
    public void BinToWavWritesTheWholeFile()
    {
      Assert.True(PiGaLib.P6toWav.BinToWav(Source(0x41, 0x42, 0x43), At("a.wav"), 0, -1));
      var wav = Wav("a.wav");
      Assert.Equal(Header + 3 * Byte + Leader + Trailer, wav.Length);
      Assert.Equal(19200, BitConverter.ToInt32(wav, 24));
      Assert.Equal(0x42, ByteAt(wav, Header + Leader + Byte));

      // A file that is only the tape header has no data, but still gets leader and trailer.
      Assert.True(PiGaLib.P6toWav.BinToWav(Source(TapeHeader), At("b.wav"), 0, -1));
      Assert.Equal(Header + Leader + Trailer, Wav("b.wav").Length);
    }

    [Fact]
    public void BinToWavWritesOnlyTheSlice()
    {
      Assert.True(PiGaLib.P6toWav.BinToWav(Source(0x41, 0x42, 0x43), At("a.wav"), 1, 1));
      var wav = Wav("a.wav");
      Assert.Equal(Header + Byte + Leader + Trailer, wav.Length);
      Assert.Equal(0x42, ByteAt(wav, Header + Leader));
    }

    [Fact]
    public void SixHundredBpsDoublesTheDataPart()
    {
      Assert.True(PiGaLib.P6toWav.BinToWav(Source(0x41, 0x42, 0x43), At("a.wav"), 0, -1, 600));
      Assert.Equal(Header + 3 * 2 * Byte + Leader + Trailer, Wav("a.wav").Length);
    }

    [Fact]
    public void MakewavKeepsTheCallersTiming()
    {
      Assert.True(PiGaLib.P6toWav.makewav(new byte[] { 0x41, 0x42 }, At("a.wav"), false, Opt()));
      var wav = Wav("a.wav");
      Assert.Equal(Header + OptLeader + 2 * OptByte + OptTrailer, wav.Length);
      Assert.Equal(0x42, ByteAt(wav, Header + OptLeader + OptByte));

      // The blank after the trailer is counted in the size fields, with or without a BASIC header.
      var opt = Opt();
      opt.smarkblank = 0.25f;
      Assert.True(PiGaLib.P6toWav.makewav(new byte[] { 0x41, 0x42 }, At("b.wav"), false, opt));
      Assert.Equal(Header + OptLeader + 2 * OptByte + OptTrailer + OptGap, Wav("b.wav").Length);
    }

    [Fact]
    public void BasicHeaderGetsAGapAfterItsSixteenthByte()
    {
      var basic = Bytes(0xd3, 10, 1, 2, 3, 4, 5, 6, 0x41);
      Assert.True(PiGaLib.P6toWav.makewav(basic, At("basic.wav"), false, Opt()));
      var wav = Wav("basic.wav");
      Assert.Equal(Header + OptLeader + 17 * OptByte + OptGap + OptTrailer, wav.Length);
      Assert.Equal(6, ByteAt(wav, Header + OptLeader + 15 * OptByte));
      Assert.Equal(0x41, ByteAt(wav, Header + OptLeader + 16 * OptByte + OptGap));

      Assert.True(PiGaLib.P6toWav.makewav(basic, At("raw.wav"), true, Opt()));
      Assert.Equal(Header + OptLeader + 17 * OptByte + OptTrailer, Wav("raw.wav").Length);

      // Only a leading run of marker bytes is a BASIC header.
      Assert.True(PiGaLib.P6toWav.makewav(Bytes(0, 1, basic), At("late.wav"), false, Opt()));
      Assert.Equal(Header + OptLeader + 18 * OptByte + OptTrailer, Wav("late.wav").Length);
    }

    [Fact]
    public void TapeHeaderInTheDataIsNotWritten()
    {
      var dat = Bytes(0x41, 1, TapeHeader.Concat(new byte[] { 0x42 }).ToArray());
      Assert.True(PiGaLib.P6toWav.makewav(dat, At("a.wav"), true, Opt()));
      var wav = Wav("a.wav");
      Assert.Equal(0x41, ByteAt(wav, Header + OptLeader));
      Assert.Equal(0x42, ByteAt(wav, Header + OptLeader + OptByte));
      Assert.Equal(Header + OptLeader + 2 * OptByte + OptTrailer, wav.Length);

      // A tape header at the very end is skipped as well.
      Assert.True(PiGaLib.P6toWav.makewav(dat.Take(1).Concat(TapeHeader).ToArray(), At("b.wav"), true, Opt()));
      Assert.Equal(Header + OptLeader + OptByte + OptTrailer, Wav("b.wav").Length);
    }

    [Fact]
    public void TapeHeaderAndMarkerByteAreFound()
    {
      Assert.True(PiGaLib.P6toWav.checkMSXTapeHeader(Bytes(0, 2, TapeHeader), 2));
      Assert.False(PiGaLib.P6toWav.checkMSXTapeHeader(Bytes(0, 2, TapeHeader), 1));
      Assert.False(PiGaLib.P6toWav.checkMSXTapeHeader(Bytes(0, 2, TapeHeader.Take(7).ToArray()), 2));

      var marked = TapeHeader.Concat(Bytes(0xd0, 10)).ToArray();
      Assert.Equal(0xd0, PiGaLib.P6toWav.checkHeader(marked));
      marked[17] = 0xd3;
      Assert.Equal(-1, PiGaLib.P6toWav.checkHeader(marked));
      Assert.Equal(-1, PiGaLib.P6toWav.checkHeader(new byte[0]));
    }

    [Fact]
    public void FailuresReturnFalse()
    {
      Assert.False(PiGaLib.P6toWav.BinToWav(At("missing.p6"), At("a.wav"), 0, -1));
      Assert.False(File.Exists(At("a.wav")));
      Assert.False(PiGaLib.P6toWav.makewav(new byte[] { 0x41 }, At("no/such/folder.wav"), true, Opt()));
    }
  }
}
