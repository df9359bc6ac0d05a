using System;
using MML2P6FMDRV;

namespace PiGaLibExample
{
  class Program
  {
    // example input.p6 output.wav [bps]: converts the whole file and prints what BinToWav returned.
    static void Main(string[] args)
    {
      uint bps = args.Length > 2 ? uint.Parse(args[2]) : 1200u;
      Console.WriteLine(PiGaLib.P6toWav.BinToWav(args[0], args[1], 0, -1, bps));
    }
  }
}
