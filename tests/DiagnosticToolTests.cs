/*
 * Exercises the diagnostic tool through Module1, reading the tool's slots by byte offset: the
 * mutex at 0 and the diagnostic root at 4, which Diagnostic resolves to the managed
 * SystemDiagnostic. Each test constructs a tool, drives InitSystem, AddSweep or SetVisible, and
 * destroys it. Tests that make a call throw then use LockIsFree to check that the throw did not
 * leave the tool's mutex held. The assembly attribute makes all tests run one at a time.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using GPRConfigurationNET;
using SystemConfiguratorInterface;
using SystemConfiguratorNET;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class DiagnosticToolTests
{
	private const string ShortFolder = "/tmp/work";
	private const string LongFolder = "/usr/share/radar/languages/english";

	/// <summary>
	/// The trailing zero makes the sbyte* terminated; the bytes are pinned only for the call, and
	/// later reads of the string succeed, so the constructed string holds its own copy.
	/// </summary>
	internal static void Construct(std.@string* s, string text)
	{
		fixed (byte* p = Encoding.ASCII.GetBytes(text + "\0"))
		{
			Module1.Construct(s, (sbyte*)p);
		}
	}

	private static SystemDiagnostic Diagnostic(DiagnosticTool* tool)
	{
		return Module1.GetTarget((SystemDiagnosticRoot*)*(int*)((byte*)tool + 4));
	}

	/// <summary>
	/// The folder strings and configuration are destroyed right after InitSystem, and the
	/// assertions that follow still find the folder texts on the diagnostic, so it keeps managed
	/// copies rather than the native strings.
	/// </summary>
	private static void InitSystem(DiagnosticTool* tool, GPR_System_Configuration configuration)
	{
		std.@string working, language;
		GPRConfiguration.RadarConfiguration cfg;
		Construct(&working, ShortFolder);
		Construct(&language, LongFolder);
		Module1.Construct(&cfg, configuration);
		// A null configuration passes a null RadarConfiguration pointer, which leaves the
		// diagnostic as it was.
		Module1.InitSystem(tool, &working, &language, configuration == null ? null : &cfg);
		Module1.Destruct(&cfg);
		Module1.Destruct(&language);
		Module1.Destruct(&working);
	}

	// Another thread can take the tool's lock, so a call that threw has released it.
	private static bool LockIsFree(DiagnosticTool* tool)
	{
		IntPtr mutex = new IntPtr(*(int*)tool);
		// Wait returns false after 5000 ms, so a mutex still held fails the test instead of
		// hanging it.
		return Task.Run(() =>
		{
			Module1.Lock((Poco.Mutex*)mutex);
			Module1.Unlock((Poco.Mutex*)mutex);
		}).Wait(5000);
	}

	[Fact]
	public void ConstructKeepsMutexAndDiagnosticBelowTwoGiBAndDestructReleasesThem()
	{
		DiagnosticTool tool;
		Module1.Construct(&tool);
		int mutex = *(int*)&tool;
		// Both slots are read as 32-bit ints, and a positive value shows the address lies below 2
		// GiB.
		Assert.True(mutex > 0);
		Assert.True(*(int*)((byte*)&tool + 4) > 0);
		Assert.IsType<SystemDiagnostic>(Diagnostic(&tool));
		Module1.Destruct(&tool);
		Assert.Equal(0, *(int*)((byte*)&tool + 4));
	}

	[Fact]
	public void InitSystemHandsOnBothFoldersAndTheConfiguration()
	{
		DiagnosticTool tool;
		Module1.Construct(&tool);
		GPR_System_Configuration configuration = new GPR_System_Configuration();
		InitSystem(&tool, configuration);
		SystemDiagnostic diagnostic = Diagnostic(&tool);
		Assert.Equal(ShortFolder, diagnostic.WorkingFolder);
		Assert.Equal(LongFolder, diagnostic.LanguageFolder);
		Assert.Same(configuration, diagnostic.Configuration);
		Assert.Contains(ShortFolder, diagnostic.FormDiagnostic.Text);
		Module1.Destruct(&tool);
	}

	[Fact]
	public void InitSystemWithoutConfigurationChangesNothing()
	{
		DiagnosticTool tool;
		Module1.Construct(&tool);
		InitSystem(&tool, null);
		Assert.Null(Diagnostic(&tool).WorkingFolder);
		short sample = 5;
		// No system was started, so the diagnostic has no channel table and answers -1.
		Assert.Equal(-1, Module1.AddSweep(&tool, 1, 0, 0, 0, &sample, 1));
		// A configuration that was already destroyed holds no handle: InitSystem throws and the
		// lock is released.
		std.@string folder;
		GPRConfiguration.RadarConfiguration cfg;
		Construct(&folder, ShortFolder);
		Module1.Construct(&cfg, new GPR_System_Configuration());
		Module1.Destruct(&cfg);
		DiagnosticTool* t = &tool;
		std.@string* f = &folder;
		GPRConfiguration.RadarConfiguration* c = &cfg;
		Assert.Throws<InvalidOperationException>(() => Module1.InitSystem(t, f, f, c));
		Assert.True(LockIsFree(t));
		Module1.Destruct(&folder);
		Module1.Destruct(&tool);
	}

	[Fact]
	public void AddSweepPutsSamplesAfterIndexZeroAndCountsPerChannel()
	{
		DiagnosticTool tool;
		Module1.Construct(&tool);
		InitSystem(&tool, new GPR_System_Configuration());
		short* data = stackalloc short[] { 7, 8, 9 };
		// Channel 1 counts 1 then 2, and channel 2 starts its own count at 1.
		Assert.Equal(1, Module1.AddSweep(&tool, 1, 3, 100, 10, data, 3));
		Assert.Equal(2, Module1.AddSweep(&tool, 1, 4, 101, 11, data, 3));
		Assert.Equal(1, Module1.AddSweep(&tool, 2, 5, 102, 12, data, 0));
		ChannelSweep first = Diagnostic(&tool).FormDiagnostic.Channels[1];
		// A count of 3 yields a 4-element array: index 0 stays zero and the samples follow it.
		Assert.Equal(new short[] { 0, 7, 8, 9 }, first.Sweep);
		Assert.Equal(new[] { 4, 101, 11 }, new[] { first.Code, first.ClockCounter, first.WheelStepCounter });
		// A count of 0 still stores a one-element array holding only the zero at index 0.
		Assert.Equal(new short[] { 0 }, Diagnostic(&tool).FormDiagnostic.Channels[2].Sweep);
		DiagnosticTool* t = &tool;
		// A negative count throws an exception derived from SystemException, and the mutex is
		// released afterwards.
		Assert.ThrowsAny<SystemException>(() => Module1.AddSweep(t, 1, 0, 0, 0, data, -2));
		Assert.True(LockIsFree(t));
		// A new system forgets the sweeps of the earlier one.
		InitSystem(&tool, new GPR_System_Configuration());
		// The new system's table is empty, so channel 1 counts from 1 again.
		Assert.Equal(1, Module1.AddSweep(&tool, 1, 3, 100, 10, data, 3));
		// With no diagnostic in its slot, the tool answers -1.
		int diagnostic = *(int*)((byte*)&tool + 4);
		*(int*)((byte*)&tool + 4) = 0;
		Assert.Equal(-1, Module1.AddSweep(&tool, 1, 3, 100, 10, data, 3));
		// Unlike AddSweep, IsVisible doesn't check the slot and throws NullReferenceException, yet
		// the mutex is still released.
		Assert.Throws<NullReferenceException>(() => Module1.IsVisible(t));
		Assert.True(LockIsFree(t));
		*(int*)((byte*)&tool + 4) = diagnostic;
		Module1.Destruct(&tool);
	}

	[Fact]
	public void SetVisibleShowsTheTracesAndHidesTheWindow()
	{
		DiagnosticTool tool;
		Module1.Construct(&tool);
		InitSystem(&tool, new GPR_System_Configuration());
		// With one channel the band is the whole 480-pixel height: short.MaxValue maps to y = 0
		// and short.MinValue to (32767 + 32768) · 479 / 65535 = 479, so the trace spans the band.
		short* data = stackalloc short[] { short.MaxValue, short.MinValue, short.MaxValue };
		Module1.AddSweep(&tool, 1, 0, 0, 0, data, 3);
		Module1.SetVisible(&tool, true);
		Assert.True(Module1.IsVisible(&tool));
		FormDiagnostic form = Diagnostic(&tool).FormDiagnostic;
		using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
		{
			form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
			bool trace = false;
			for (int x = 0; x < bitmap.Width && !trace; x++)
			{
				for (int y = 0; y < bitmap.Height && !trace; y++)
				{
					// Lime is the pen colour of the traces, so any Lime pixel means a trace was
					// drawn.
					trace = bitmap.GetPixel(x, y).ToArgb() == Color.Lime.ToArgb();
				}
			}
			Assert.True(trace);
		}
		Module1.SetVisible(&tool, false);
		Assert.False(Module1.IsVisible(&tool));
		// Closing the window only hides it, so that it can be shown again.
		Module1.SetVisible(&tool, true);
		form.Close();
		Assert.False(Module1.IsVisible(&tool));
		Module1.SetVisible(&tool, true);
		Assert.True(Module1.IsVisible(&tool));
		// A disposed window can't be shown again: SetVisible throws and the lock is released.
		form.Dispose();
		DiagnosticTool* t = &tool;
		// Show on a disposed form throws ObjectDisposedException.
		Assert.Throws<ObjectDisposedException>(() => Module1.SetVisible(t, true));
		Assert.True(LockIsFree(t));
		Module1.Destruct(&tool);
	}
}
