using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
	// Per-process initializers ran (ld), the module is initialized (le), native initializers ran
	// (lf), count of app domains that loaded the module (lg), this module ran the native start-up
	// and owes _cexit (lo).
	[FixedAddressValueType]
	internal static bool ld;

	[FixedAddressValueType]
	internal static bool le;

	[FixedAddressValueType]
	internal static bool lf;

	[FixedAddressValueType]
	internal static int lg;

	[FixedAddressValueType]
	internal static bool lo;

	// The per-process exit list: its capacity, and its encoded begin and end.
	[FixedAddressValueType]
	internal static uint ls;

	[FixedAddressValueType]
	internal static unsafe void* lt;

	[FixedAddressValueType]
	internal static unsafe void* lu;

	// uint.MaxValue means that the native entry point was not called.
	internal static uint __native_dllmain_reason = uint.MaxValue;

	internal static uint __native_vcclrit_reason = uint.MaxValue;

	internal static __enative_startup_state __native_startup_state;

	/// <summary>
	/// What the module constructor ran when the module loaded.
	/// </summary>
	[ModuleInitializer]
	internal unsafe static void ModuleConstructor()
	{
		b.LanguageSupport languageSupport;
		Construct(&languageSupport);
		try
		{
			Initialize(&languageSupport);
		}
		finally
		{
			Destruct(&languageSupport);
		}
	}

	[SecurityCritical]
	internal unsafe static void rh(b.LanguageSupport* t)
	{
		if (IsInitializationNeeded())
		{
			InitializeDefaultAppDomain(t);
		}
		_initatexit_m();
		_initatexit_app_domain();
		InitializeUninitializer(t);
		le = true;
		moduleInitialized = 1;
	}

	/// <summary>
	/// A C# build has no per-process or native initializers to run.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool qp()
	{
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool qq()
	{
		return false;
	}

	/// <summary>
	/// Records the per-process and native start-up as done; the native one is owned, and later
	/// ended by _cexit, only when this module started it.
	/// </summary>
	[SecurityCritical]
	internal static void qt()
	{
		if (qp())
		{
			ld = true;
		}
		if (qq() && !lf)
		{
			if (__native_startup_state == __enative_startup_state.__uninitialized)
			{
				__native_startup_state = __enative_startup_state.__initialized;
				lo = true;
			}
			lf = true;
		}
	}

	[SecurityCritical]
	internal unsafe static void rk()
	{
		UninitializeDefaultDomain(null);
	}

	[SecurityCritical]
	internal unsafe static void _exit_callback()
	{
		RunExitList(ref lt, ref lu);
	}

	[SecurityCritical]
	internal unsafe static void _app_exit_callback()
	{
		RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
	}

	/// <summary>
	/// Runs the entries of an encoded exit list, last first, frees it and drops the list's
	/// reference on the lock. A list that is gone is left alone.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void RunExitList(ref void* begin, ref void* end)
	{
		if (begin != null)
		{
			byte* first = (byte*)DecodePointer(begin);
			byte* last = (byte*)DecodePointer(end);
			begin = null;
			end = null;
			while (last > first)
			{
				last -= 4;
				(*(delegate*<void>*)last)();
			}
			Marshal.FreeHGlobal(new IntPtr(first));
			UninitializeLock();
		}
	}

	[SecurityCritical]
	internal unsafe static void rx(object value)
	{
		lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	[SecuritySafeCritical]
	internal unsafe static object ry()
	{
		if (lockHandle != null)
		{
			return GCHandle.FromIntPtr(new IntPtr(lockHandle)).Target;
		}
		return null;
	}

	[SecurityCritical]
	internal unsafe static void rz()
	{
		if (lockHandle != null)
		{
			GCHandle.FromIntPtr(new IntPtr(lockHandle)).Free();
			lockHandle = null;
		}
	}
}
