/*
 * Drives the diagnostic tool from a console. It builds a tool and a radar configuration, makes
 * native strings from two ASCII folder paths and starts a system with InitSystem. It then feeds
 * three rounds of synthetic sweeps to channels 1 and 2, shows the window and pumps Windows Forms
 * messages until the window is hidden or the time limit passes. Teardown destroys the strings, the
 * configuration and the tool in reverse order of construction.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Does what the radar program does with the diagnostic tool: Example.exe [seconds]
internal static class Program
{
	private static unsafe void Main(string[] args)
	{
		// With no argument the limit is int.MaxValue / 1000 = 2147483 seconds, about 24.8 days, so
		// in practice the loop waits for the window to be hidden; a non-numeric argument makes
		// int.Parse throw before anything is constructed.
		int seconds = args.Length > 0 ? int.Parse(args[0]) : int.MaxValue / 1000;
		SystemConfiguratorInterface.DiagnosticTool tool;
		GPRConfiguration.RadarConfiguration cfg;
		std.@string workingFolder;
		std.@string languageFolder;
		Module1.Construct(&tool);
		Module1.Construct(&cfg, new GPRConfigurationNET.GPR_System_Configuration());
		// Each array ends in a zero byte so the sbyte* handed on is terminated; the pinned
		// pointers are valid only inside this block.
		fixed (byte* working = Encoding.ASCII.GetBytes("/tmp\0"), language = Encoding.ASCII.GetBytes("/usr/share/radar/languages/english\0"))
		{
			Module1.Construct(&workingFolder, (sbyte*)working);
			Module1.Construct(&languageFolder, (sbyte*)language);
		}
		Module1.InitSystem(&tool, &workingFolder, &languageFolder, &cfg);
		short* sweep = stackalloc short[256];
		for (int n = 0; n < 3; n++)
		{
			for (int channel = 1; channel <= 2; channel++)
			{
				for (int i = 0; i < 256; i++)
				{
					// Amplitude stays within 30000, so the cast to short can't overflow; for
					// example n = 0, channel 1, i = 16 gives sin(π/2) · e^-0.125 · 30000 ≈ 26475.
					sweep[i] = (short)(Math.Sin(i * channel * Math.PI / 32 + n) * Math.Exp(-i / 128.0) * 30000);
				}
				// The printed value is the channel's running sweep count, 1 to 3 here, or -1 if no
				// system was started.
				Console.WriteLine("AddSweep channel {0}: {1}", channel, Module1.AddSweep(&tool, channel, 7, 1000 + n, n * 4, sweep, 256));
			}
		}
		Module1.SetVisible(&tool, true);
		Console.WriteLine("IsVisible: {0}", Module1.IsVisible(&tool));
		Stopwatch clock = Stopwatch.StartNew();
		// A user close only hides the form, so IsVisible turning false ends the loop; the 20 ms
		// sleep keeps it from spinning.
		while (Module1.IsVisible(&tool) && clock.Elapsed.TotalSeconds < seconds)
		{
			Application.DoEvents();
			Thread.Sleep(20);
		}
		Module1.SetVisible(&tool, false);
		Console.WriteLine("IsVisible: {0}", Module1.IsVisible(&tool));
		Module1.Destruct(&languageFolder);
		Module1.Destruct(&workingFolder);
		Module1.Destruct(&cfg);
		Module1.Destruct(&tool);
	}
}
