/*
 * Converts a slice of a binary file into an 8-bit mono PCM WAV file of tape audio. BinToWav cuts
 * the slice and passes it to makewav. makewav writes the 44-byte RIFF header, a lead-in of silence
 * and high tone, the data bytes and trailing tones, then saves the file. Every sound is made by
 * piga, which appends one period of silence, two square cycles or one square cycle, using four
 * quarter-runs of samples from piga_add. Copies of an 8-byte tape header signature are dropped
 * from the data. A run of ten marker bytes at the start adds an extra mark tone after the
 * sixteenth byte.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Runtime;

#pragma warning disable 219
#pragma warning disable 414

namespace MML2P6FMDRV
{
  public class PiGaLib
  {
    public PiGaLib()
    {
    }

    /// <summary>
    /// Signature compared by checkMSXTapeHeader. makewav drops every copy found in the data, and
    /// checkHeader starts looking for markers after a copy at offset zero.
    /// </summary>
    private static Byte[] MSXTapeHeader = new Byte[] { 0x1f, 0xa6, 0xde, 0xba, 0xcc, 0x13, 0x7d, 0x74 };

    public static class P6toWav
    {
      /// <summary>
      /// Returns false if fname does not exist or makewav fails. A negative length means everything
      /// from startOfs to the end of the file. An out-of-range startOfs or length makes Array.Copy
      /// throw rather than return false.
      /// </summary>
      public static bool BinToWav(
        string fname,
        string wavname,
        int startOfs,
        int length,
        uint setBps = 1200)
      {
        // Durations are in seconds. makewav multiplies each by the baud, clamped to at least 1200,
        // to get a count of piga calls of 1/baud second each.
        var custom_opt = new CustomOpt()
        {
          ofs = 0,
          bps = setBps,
          rate = 19200,

          blank = 0.0f,
          hmark = 3.4f,
          smark = 1.0f,
          smarkblank = 0.0f,
          lastpi = 0.08f,
          sbit = 3,
          rev = true
        };

        if (File.Exists(fname) == false)
        {
          return false;
        }


        var src_file = File.ReadAllBytes(fname);

        if (length < 0)
        {
          // Example: a 5000-byte file with startOfs 100 gives length 4900.
          length = src_file.Length - startOfs;
        }

        Byte[] result = new Byte[length];

        Array.Copy(src_file, startOfs, result, 0, length);

        if (checkHeader(result) != 0xd3)
        {
          checkHeader(result);
        }

        // raw_data is false, so a leading marker run can turn on the extra mark tone.
        if (makewav(result, wavname, false, custom_opt))
        {
          return true;
        }
        else
        {
          return false;
        }
      }
      
      //---

      public static bool checkMSXTapeHeader(byte[] dat, int ofs=0)
      {
        // Compares starting at ofs. Running off the end of dat counts as a mismatch, so a partial
        // signature at the tail returns false.
        for (int i = 0; i < PiGaLib.MSXTapeHeader.Length; i++)
        {
          if (i + ofs >= dat.Length || dat[i + ofs] != PiGaLib.MSXTapeHeader[i])
          {
            return false;
          }
        }
        return true;
      }

      /// <summary>
      /// Returns the marker byte when the first ten bytes are all equal, otherwise -1. The count
      /// starts after a tape header at offset zero if one is there. Shorter input whose bytes are
      /// all equal also returns that byte, because the loop stops at the end of dat.
      /// </summary>
      public static int checkHeader(byte[] dat)
      {
        int head = 0;
        if (checkMSXTapeHeader(dat, 0))
        {
          head = PiGaLib.MSXTapeHeader.Length;
        }

        // Empty input, or input that is nothing but the tape header, has no marker byte.
        int marker = (head < dat.Length) ? dat[head] : -1;
        for (int i = head; (i < head + 10) && (i < dat.Length); i++)
        {
          if (dat[i] != marker)
          {
            return -1;
          }
        }
        return marker;
      }

      /// <summary>
      /// Builds the whole WAV image in memory and writes it to wav_file. Returns false if the
      /// header does not come out at 44 bytes or the write throws. With raw_data true the
      /// marker-run check is skipped, so no extra mark tone is written. Both size fields are
      /// written from predicted sample counts, then patched in place at offsets 4 and 40.
      /// </summary>
      public static bool makewav(byte[] src_file, string wav_file, bool raw_data, CustomOpt opt_setting)
      {
        List<byte> wavbin = new List<byte>();

        // wav header

        UInt32 WD = (UInt32)src_file.Length;

        wavbin.Add((byte)'R');        // 0-3 RIFF Heaser (4byte)
        wavbin.Add((byte)'I');
        wavbin.Add((byte)'F');
        wavbin.Add((byte)'F');

        UInt32 rifflen; // 4-7 RIFF chunk data size
        UInt16 wave_n;

        UInt32 baud = opt_setting.bps;
        // samp1 is samples per data bit at the requested rate. samp2 is samples per piga call
        // without the baud check, since piga never runs below 1200 baud. Example: rate 19200 and
        // bps 600 give samp1 32 and samp2 16.
        UInt32 samp1 = opt_setting.rate / baud;
        UInt32 samp2 = samp1;
        if (baud < 1200)
        {
          baud = 1200;
          samp2 = opt_setting.rate / baud;
        }
        UInt32 pisamp = opt_setting.rate;

        // Each byte is one start bit, eight data bits and sbit stop bits. With the BinToWav
        // settings that is 16 × 12 = 192 samples per byte.
        UInt32 size = samp1 * (9 + opt_setting.sbit) * WD;
        UInt32 blank = (UInt32)(opt_setting.blank * baud);
        UInt32 hmark = (UInt32)(opt_setting.hmark * baud);
        UInt32 smark = (UInt32)(opt_setting.smark * baud);
        UInt32 smarkblank = (UInt32)(opt_setting.smarkblank * baud);
        UInt32 lastpi = (UInt32)(opt_setting.lastpi * baud);

        // Data chunk size is data samples plus every lead-in and trailer call at samp2 samples
        // each. The RIFF size adds 36 for the header bytes that follow its own field.
        UInt32 WD2 = size + (blank + hmark + lastpi + smarkblank) * samp2;

        rifflen = WD2 + 36;
        wavbin.Add((byte)((rifflen) & 0xff));
        wavbin.Add((byte)((rifflen >> 8) & 0xff));
        wavbin.Add((byte)((rifflen >> 16) & 0xff));
        wavbin.Add((byte)((rifflen >> 24) & 0xff));

        wavbin.Add((byte)'W');        // 8-11 WAVE CHUNK ID
        wavbin.Add((byte)'A');
        wavbin.Add((byte)'V');
        wavbin.Add((byte)'E');

        wavbin.Add((byte)'f');        // 12-15 find format chunk
        wavbin.Add((byte)'m');
        wavbin.Add((byte)'t');
        wavbin.Add((byte)' ');

        wavbin.Add((byte)0x10);        // 16-19 chunk length
        wavbin.Add((byte)0x00);
        wavbin.Add((byte)0x00);
        wavbin.Add((byte)0x00);

        wavbin.Add((byte)0x01);        // 20-21 wavefomat id
        wavbin.Add((byte)0x00);
        wavbin.Add((byte)0x01);        // 22-23 channel
        wavbin.Add((byte)0x00);

        wavbin.Add((byte)((pisamp) & 0xff));  // 24-27 samples/sec
        wavbin.Add((byte)((pisamp >> 8) & 0xff));
        wavbin.Add((byte)((pisamp >> 16) & 0xff));
        wavbin.Add((byte)((pisamp >> 24) & 0xff));

        // With one 8-bit channel a sample is one byte, so bytes per second equals samples per
        // second.
        rifflen = pisamp;
        wavbin.Add((byte)((rifflen) & 0xff));  // 28-31 byte sec
        wavbin.Add((byte)((rifflen >> 8) & 0xff));
        wavbin.Add((byte)((rifflen >> 16) & 0xff));
        wavbin.Add((byte)((rifflen >> 24) & 0xff));

        wave_n = 0x0001;
        wavbin.Add((byte)((wave_n) & 0xff));   // 32-33 BlockSize
        wavbin.Add((byte)((wave_n >> 8) & 0xff));
        wave_n = 0x0008;
        wavbin.Add((byte)((wave_n) & 0xff));   // 34-35 BitsPerSample
        wavbin.Add((byte)((wave_n >> 8) & 0xff));

        wavbin.Add((byte)'d');      // 36-39 data chunk
        wavbin.Add((byte)'a');
        wavbin.Add((byte)'t');
        wavbin.Add((byte)'a');

        wavbin.Add((byte)((WD2) & 0xff));     // 40-43 chunk data size
        wavbin.Add((byte)((WD2 >> 8) & 0xff));
        wavbin.Add((byte)((WD2 >> 16) & 0xff));
        wavbin.Add((byte)((WD2 >> 24) & 0xff));

        if (wavbin.Count != 44)
        {
          return false;
        }

        // BLANK
        for (int i = 0; i < blank; i++)
        {
          // Each -1 call writes mid-level samples, which is silence.
          piga(-1, ref wavbin, false, opt_setting);
        }

        // HMARK
        for (int i = 0; i < hmark; i++)
        {
          // Example with the BinToWav settings: 3.4 × 1200 = 4080 calls of 16 samples, 65280
          // samples, or 3.4 seconds of high tone.
          piga(1, ref wavbin, false, opt_setting);
        }

        // data
        byte[] newdat = new byte[src_file.Length];
        // headerpass stays true only while every kept byte so far is 0xd3, 0xd0 or 0xea, in any
        // mix.
        bool basicdat = false;
        var headerpass = true;
        var markerCount = 0;
        int j = 0;
        for (int i = 0; i < src_file.Length; i++, j++)
        {
          // An emulator tape header found anywhere in the data is skipped, not copied, and newdat
          // is cut to the bytes copied after the loop.
          if (checkMSXTapeHeader(src_file, i))
          {
            // Minus one because the loop also increments i. j-- cancels the loop's increment, so
            // the next kept byte lands in the same slot.
            i += PiGaLib.MSXTapeHeader.Length - 1;
            j--;
            continue;
          }
          newdat[j] = src_file[i];
          if (!raw_data)
          {
            // basic header check
            if (headerpass)
            {
              // Marker bytes are still copied into newdat; they only count toward the run.
              if (newdat[j] == 0xd3 || newdat[j] == 0xd0 || newdat[j] == 0xea)
              {
                markerCount++;
                if (markerCount >= 10)
                {
                  basicdat = true;
                  headerpass = false;
                  // ヘッダーのサイズを修正して、読み込んだバッファの数も修正する
                  WD2 += smark * samp2;

                  // Example with the BinToWav settings: smark 1.0 gives 1200 calls, adding 1200 ×
                  // 16 = 19200 samples. This matches what datawrite writes after the sixteenth
                  // byte.
                  rifflen = WD2 + 36;
                  wavbin[4] = (byte)((rifflen) & 0xff);
                  wavbin[5] = (byte)((rifflen >> 8) & 0xff);
                  wavbin[6] = (byte)((rifflen >> 16) & 0xff);
                  wavbin[7] = (byte)((rifflen >> 24) & 0xff);

                  wavbin[40] = (byte)((WD2) & 0xff);     // 40-43 chunk data size
                  wavbin[41] = (byte)((WD2 >> 8) & 0xff);
                  wavbin[42] = (byte)((WD2 >> 16) & 0xff);
                  wavbin[43] = (byte)((WD2 >> 24) & 0xff);
                  continue;
                }
                continue;
              }
            }
            // Any other byte ends the check for good, so the markers must open the data.
            markerCount = 0;
            headerpass = false;
          }
        }
        // Skipped tape headers leave fewer bytes than were counted, so both size fields shrink.
        Array.Resize(ref newdat, j);
        // Example: one skipped 8-byte header with the BinToWav settings removes 8 × 192 = 1536
        // samples.
        WD2 -= samp1 * (9 + opt_setting.sbit) * (WD - (UInt32)j);
        for (int k = 0; k < 4; k++)
        {
          wavbin[4 + k] = (byte)(((WD2 + 36) >> (8 * k)) & 0xff);
          wavbin[40 + k] = (byte)((WD2 >> (8 * k)) & 0xff);
        }
        // smark periods are written only when basicdat is set.
        datawrite(newdat, ref wavbin, basicdat, smarkblank, smark, opt_setting);  // 15byte目

        // long mark + last pi
        if (lastpi > 0)
        {
          // Trailing high tone lasting lastpi seconds.
          for (int i = 0; i < lastpi; i++)
          {
            piga(1, ref wavbin, false, opt_setting);
          }
        }

        // short mark + last pi
        for (int i = 0; i < smarkblank; i++)
        {
          // Trailing silence; none with the BinToWav settings.
          piga(-1, ref wavbin, false, opt_setting);
        }

        try
         {
          System.IO.File.WriteAllBytes(wav_file, wavbin.ToArray());
        }
        catch
        {
          return false;
        }
        return true;
      }

      /// <summary>
      /// Appends rate / baud / 4 samples of dat, a quarter of one piga period. Integer division
      /// drops any remainder. When rev is set each value becomes 255 - dat, so 0 and 255 swap and
      /// 128 becomes 127. Example: rate 19200 and baud 1200 give 4 samples.
      /// </summary>
      public static void piga_add(byte dat, ref List<byte> wavbin, uint baud, CustomOpt opt_setting)
      {
        if (opt_setting.rev)
        {
          dat = (byte)(255 - dat);
        }

        uint nbuf = opt_setting.rate / baud;
        uint bufm = nbuf / 4;
        for (int j = 0; j < bufm; j++)
        {
          wavbin.Add(dat);
        }
      }

      /// <summary>
      /// Writes one period at 1/baud seconds. pi -1 is four mid-level quarters, pi 1 is two square
      /// cycles, and any other value is one slower cycle. Below 1200 baud the period stays at 1200
      /// baud. With baudchk it repeats 1200 / bps times, so a bit still lasts 1/bps seconds; bps
      /// 600 gives two periods.
      /// </summary>
      public static void piga(int pi, ref List<byte> wavbin, bool baudchk, CustomOpt opt_setting)
      {
        int power = 1;
        var baud = opt_setting.bps;
        if (baud < 1200)
        {
          if (baudchk)
          {
            power = (int)(1200u / baud);
          }
          baud = 1200;
        }
        for (int k = 0; k < power; k++)
        {
          if (pi == -1)
          {
            piga_add(128, ref wavbin, baud, opt_setting);
            piga_add(128, ref wavbin, baud, opt_setting);
            piga_add(128, ref wavbin, baud, opt_setting);
            piga_add(128, ref wavbin, baud, opt_setting);
          }
          else if (pi == 1)
          {
            piga_add(0, ref wavbin, baud, opt_setting);
            piga_add(255, ref wavbin, baud, opt_setting);
            piga_add(0, ref wavbin, baud, opt_setting);
            piga_add(255, ref wavbin, baud, opt_setting);
          }
          else
          {
            piga_add(0, ref wavbin, baud, opt_setting);
            piga_add(0, ref wavbin, baud, opt_setting);
            piga_add(255, ref wavbin, baud, opt_setting);
            piga_add(255, ref wavbin, baud, opt_setting);
          }
        }
      }

      /// <summary>
      /// Frames each byte as a 0 start bit, its eight bits from lowest to highest, then sbit 1 stop
      /// bits, all stretched for low baud rates. In basicmode, shtime extra 1 periods at full speed
      /// follow the byte at index 15, once only.
      /// </summary>
      public static void datawrite(byte[] databin,
        ref List<byte> wavbin,
        bool basicmode,
        uint fttime,
        uint shtime,
        CustomOpt opt_setting)
      {
        // 1byte
        for ( int n = 0;  n < databin.Length; n ++) { 
          // 1bit
          piga(0, ref wavbin, true, opt_setting);

          // 8bit
          int value = databin[n];
          for (int i = 1; i <= 128; i *= 2)
          {
            if ((value & i) != 0)
            {
              piga(1, ref wavbin, true, opt_setting);
            }
            else
            {
              piga(0, ref wavbin, true, opt_setting);
            }
          }
          // 3 stop bit
          for (uint k = 0; k < opt_setting.sbit; k++)
          {
            piga(1, ref wavbin, true, opt_setting);
          }
          if (n == 15 & basicmode)
          {
            for (int m = 0; m < shtime; m++)
            {
              piga(1, ref wavbin, false, opt_setting);
            }
            basicmode = false;
          }
        }
      }
    }

    /// <summary>
    /// Settings read by makewav, piga and piga_add. bps is the bit rate, rate the sample rate, the
    /// five float fields durations in seconds, sbit the stop bit count, and rev turns on sample
    /// inversion.
    /// </summary>
    public struct CustomOpt
    {
      public int ofs;
      public uint bps;
      public uint rate;
      public float blank;
      public float hmark;
      public float smark;
      public float smarkblank;
      public float lastpi;
      public uint sbit;
      public bool rev;
    }

  }
}
