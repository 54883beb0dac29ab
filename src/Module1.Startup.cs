using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
	[FixedAddressValueType]
	internal static bool initializedPerProcess;

	[FixedAddressValueType]
	internal static bool initialized;

	[FixedAddressValueType]
	internal static bool initializedNative;

	[FixedAddressValueType]
	internal static int appDomainCount;

	// This module ran the native start-up and owes _cexit.
	[FixedAddressValueType]
	internal static bool ownsNativeStartup;

	// The per-process exit list: its capacity, and its encoded begin and end.
	[FixedAddressValueType]
	internal static uint __exit_list_size;

	[FixedAddressValueType]
	internal static unsafe void* __onexitbegin_m;

	[FixedAddressValueType]
	internal static unsafe void* __onexitend_m;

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
		CrtImplementationDetails.LanguageSupport languageSupport;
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
	internal unsafe static void _Initialize(CrtImplementationDetails.LanguageSupport* t)
	{
		if (IsInitializationNeeded())
		{
			InitializeDefaultAppDomain(t);
		}
		_initatexit_m();
		_initatexit_app_domain();
		InitializeUninitializer(t);
		initialized = true;
		moduleInitialized = 1;
	}

	/// <summary>
	/// A C# build has no per-process or native initializers to run.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasPerProcess()
	{
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasNative()
	{
		return false;
	}

	/// <summary>
	/// Records the per-process and native start-up as done; the native one is owned, and later
	/// ended by _cexit, only when this module started it.
	/// </summary>
	[SecurityCritical]
	internal static void InitializeDefaultDomain()
	{
		if (HasPerProcess())
		{
			initializedPerProcess = true;
		}
		if (HasNative() && !initializedNative)
		{
			if (__native_startup_state == __enative_startup_state.__uninitialized)
			{
				__native_startup_state = __enative_startup_state.__initialized;
				ownsNativeStartup = true;
			}
			initializedNative = true;
		}
	}

	[SecurityCritical]
	internal unsafe static void UninitializeDefaultDomain()
	{
		UninitializeDefaultDomain(null);
	}

	[SecurityCritical]
	internal unsafe static void _exit_callback()
	{
		RunExitList(ref __onexitbegin_m, ref __onexitend_m);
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
	internal unsafe static void AllocLockHandle(object value)
	{
		lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	[SecuritySafeCritical]
	internal unsafe static object GetLock()
	{
		if (lockHandle != null)
		{
			return GCHandle.FromIntPtr(new IntPtr(lockHandle)).Target;
		}
		return null;
	}

	[SecurityCritical]
	internal unsafe static void FreeLockHandle()
	{
		if (lockHandle != null)
		{
			GCHandle.FromIntPtr(new IntPtr(lockHandle)).Free();
			lockHandle = null;
		}
	}
}
