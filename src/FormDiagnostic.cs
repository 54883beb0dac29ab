using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SystemConfiguratorNET
{
	/// <summary>
	/// The diagnostic window: one band a channel, in id order, with its latest sweep drawn across
	/// the width and a line of its counters.
	/// </summary>
	public class FormDiagnostic : Form
	{
		internal SortedDictionary<int, ChannelSweep> Channels;

		public FormDiagnostic()
		{
			Name = "FormDiagnostic";
			Text = "System diagnostic";
			ClientSize = new Size(640, 480);
			BackColor = Color.Black;
			DoubleBuffered = true;
		}

		/// <summary>
		/// Closing the window only hides it, so that View can show it again.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				Hide();
			}
			base.OnFormClosing(e);
		}

		protected override void OnResize(System.EventArgs e)
		{
			base.OnResize(e);
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (Channels == null || Channels.Count == 0)
			{
				return;
			}
			lock (Channels)
			{
				int width = ClientSize.Width;
				float band = (float)ClientSize.Height / Channels.Count;
				float top = 0f;
				foreach (KeyValuePair<int, ChannelSweep> pair in Channels)
				{
					ChannelSweep channel = pair.Value;
					short[] sweep = channel.Sweep;
					if (sweep.Length > 2)
					{
						// Index 0 holds no sample: the trace runs over sweep[1..Length-1], the
						// range of short mapped onto the band, short.MaxValue at its top.
						PointF[] points = new PointF[sweep.Length - 1];
						for (int i = 1; i < sweep.Length; i++)
						{
							points[i - 1] = new PointF((float)(i - 1) * (width - 1) / (sweep.Length - 2), top + (short.MaxValue - sweep[i]) * (band - 1f) / ushort.MaxValue);
						}
						e.Graphics.DrawLines(Pens.Lime, points);
					}
					e.Graphics.DrawString(string.Format("Channel {0}  code {1}  clock counter {2}  wheel step counter {3}  sweeps {4}", pair.Key, channel.Code, channel.ClockCounter, channel.WheelStepCounter, channel.Sweeps), Font, Brushes.White, 4f, top + 2f);
					top += band;
				}
			}
		}
	}
}
