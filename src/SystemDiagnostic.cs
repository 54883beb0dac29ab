using System.Collections.Generic;
using GPRConfigurationNET;

namespace SystemConfiguratorNET
{
	/// <summary>
	/// The diagnostic of a radar system: keeps each channel's latest sweep and shows them in its
	/// window.
	/// </summary>
	public class SystemDiagnostic
	{
		private SortedDictionary<int, ChannelSweep> channels;

		public SystemDiagnostic()
		{
			FormDiagnostic = new FormDiagnostic();
		}

		public FormDiagnostic FormDiagnostic { get; }

		public string WorkingFolder { get; private set; }

		public string LanguageFolder { get; private set; }

		public GPR_System_Configuration Configuration { get; private set; }

		/// <summary>
		/// Starts a new system: the sweeps of an earlier one are forgotten.
		/// </summary>
		public void InitSystem(string workingFolder, string languageFolder, GPR_System_Configuration configuration)
		{
			WorkingFolder = workingFolder;
			LanguageFolder = languageFolder;
			Configuration = configuration;
			channels = new SortedDictionary<int, ChannelSweep>();
			FormDiagnostic.Channels = channels;
			FormDiagnostic.Text = "System diagnostic - " + workingFolder;
			FormDiagnostic.Invalidate();
		}

		/// <summary>
		/// Keeps the sweep as the channel's latest; its samples are sweep[1..Length-1]. Returns how
		/// many sweeps the channel has sent since InitSystem, or -1 before InitSystem.
		/// </summary>
		public int AddSweep(int idChannel, int code, int clockCounter, int wheelStepCounter, ref short[] sweep)
		{
			if (channels == null)
			{
				return -1;
			}
			int sweeps;
			lock (channels)
			{
				if (!channels.TryGetValue(idChannel, out ChannelSweep channel))
				{
					channel = new ChannelSweep();
					channels.Add(idChannel, channel);
				}
				channel.Code = code;
				channel.ClockCounter = clockCounter;
				channel.WheelStepCounter = wheelStepCounter;
				channel.Sweep = sweep;
				sweeps = ++channel.Sweeps;
			}
			FormDiagnostic.Invalidate();
			return sweeps;
		}

		public void View()
		{
			FormDiagnostic.Show();
		}

		public void Hide()
		{
			FormDiagnostic.Hide();
		}
	}

	internal sealed class ChannelSweep
	{
		internal int Code;

		internal int ClockCounter;

		internal int WheelStepCounter;

		internal int Sweeps;

		internal short[] Sweep;
	}
}
