/*
 * Connects native C++ callers to a managed SystemDiagnostic object, and supplies the runtime
 * support that native code in the same module needs. A DiagnosticTool is two 4-byte slots. Offset
 * 0 holds a pointer to a heap-allocated Poco mutex, and offset 4 holds a pointer to a
 * SystemDiagnosticRoot, whose single slot holds a strong GCHandle to the managed object. Each
 * entry point locks the mutex, resolves the handle with GetTarget, forwards the call and unlocks.
 * In-place helpers read and write std::string, wstring, vector and bit-vector objects by raw
 * offsets; for example, a string's length is at 16 and its capacity at 20. Module startup and
 * teardown keep progress flags, a domain count, a failure message in a GCHandle-backed StringRoot,
 * a reference-counted Monitor lock, and exit-callback lists that _atexit_helper grows under that
 * lock. Most pointers and handle values are held in 4-byte ints.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1
{
	/// <summary>
	/// Set to 1 through Interlocked.Exchange by DomainUnload, so the unload work runs once;
	/// ResetUninitialized puts it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int moduleUninitialized;

	/// <summary>
	/// Progress of the per-process stage; ResetPerProcessState returns it to NotStarted, and the
	/// other Progress.State fields follow the same pattern for their own stage.
	/// </summary>
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State perProcessState;

	[FixedAddressValueType]
	internal static bool entered;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State nativeState;

	/// <summary>
	/// DomainUnload does nothing while this is 0; ResetInitialized sets it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int moduleInitialized;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State vtablesState;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State perAppDomainState;

	/// <summary>
	/// Capacity of the app-domain exit list counted in 4-byte entries, not bytes;
	/// _initatexit_app_domain starts it at 32 for a 128-byte block.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	// The exit list's ends are kept as void*: Mono cannot load a pointer to a function pointer type.
	[FixedAddressValueType]
	internal static unsafe void* __onexitbegin_app_domain;

	/// <summary>
	/// Points one past the last registered callback and equals the begin field when the list is
	/// empty; both ends are held in encoded form.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* __onexitend_app_domain;

	/// <summary>
	/// Value of the GCHandle that holds the lock object, or null when no lock exists; GetLockHandle
	/// turns it back into a GCHandle.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* lockHandle;

	/// <summary>
	/// Number of AddLockRef calls not yet matched by RemoveLockRef; when it drops back to 0 the
	/// lock handle is freed.
	/// </summary>
	[FixedAddressValueType]
	internal static int lockRefCount;

	/// <summary>
	/// EncodePointer and DecodePointer form a pair: the exit-list ends are stored only after
	/// EncodePointer and are passed through DecodePointer before they are used as addresses.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer", CallingConvention = CallingConvention.Winapi)]
	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public static extern unsafe void* DecodePointer(void* Ptr);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_encoded_null")]
	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public static extern unsafe void* _encoded_null();

	[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer", CallingConvention = CallingConvention.Winapi)]
	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public static extern unsafe void* EncodePointer(void* Ptr);

	/// <summary>
	/// ThisCall passes the pointer argument as the C++ this, as with the other ThisCall imports
	/// here.
	/// </summary>
	[DllImport("MSVCP100.dll", EntryPoint = "FacetIncref", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void FacetIncref(std.locale.facet* p0);

	[DllImport("MSVCR100.dll", EntryPoint = "new", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* @new(uint p0);

	[DllImport("MSVCR100.dll", EntryPoint = "__CxxQueryExceptionSize", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int __CxxQueryExceptionSize();

	[DllImport("MSVCR100.dll", EntryPoint = "__CxxDetectRethrow", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __CxxDetectRethrow(void* p0);

	[DllImport("MSVCR100.dll", EntryPoint = "_CxxThrowException", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

	[DllImport("KERNEL32.dll", EntryPoint = "EnterCriticalSection", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void EnterCriticalSection(_RTL_CRITICAL_SECTION* p0);

	[DllImport("MSVCR100.dll", EntryPoint = "__CxxUnregisterExceptionObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

	[DllImport("MSVCR100.dll", EntryPoint = "delete", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void delete(void* p0);

	[DllImport("MSVCR100.dll", EntryPoint = "__CxxExceptionFilter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

	[DllImport("MSVCR100.dll", EntryPoint = "FreeBlock", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void FreeBlock(void* p0);

	[DllImport("KERNEL32.dll", EntryPoint = "LeaveCriticalSection", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void LeaveCriticalSection(_RTL_CRITICAL_SECTION* p0);

	/// <summary>
	/// Constructs the mutex in place in memory the caller provides and returns that same pointer;
	/// Construct(DiagnosticTool*) provides a 24-byte block.
	/// </summary>
	[DllImport("PocoFoundation.dll", CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal static extern unsafe Poco.Mutex* MutexConstruct(Poco.Mutex* p0);

	[DllImport("PocoFoundation.dll", CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal static extern unsafe void MutexDestruct(Poco.Mutex* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal static extern unsafe Poco.SystemException* SystemExceptionConstruct(Poco.SystemException* p0, std.@string* p1, int p2);

	[DllImport("MSVCR100.dll", EntryPoint = "__CxxRegisterExceptionObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

	/// <summary>
	/// The configuration keeps the GC handle value of its managed GPR_System_Configuration in its
	/// only 4-byte slot.
	/// </summary>
	internal unsafe static void* GetManagedConfiguration(GPRConfiguration.RadarConfiguration* t)
	{
		// The stored int is widened to a pointer so that GCHandle.FromIntPtr can take it.
		return (void*)*(int*)t;
	}

	[DllImport("MSVCR100.dll", EntryPoint = "memmove", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* memmove(void* p0, void* p1, uint p2);

	[DllImport("MSVCR100.dll", EntryPoint = "__ExceptionPtrCopy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __ExceptionPtrCopy(void* p0, void* p1);

	[DllImport("MSVCP100.dll", EntryPoint = "ThrowLengthError", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void ThrowLengthError(sbyte* p0);

	[DllImport("MSVCP100.dll", EntryPoint = "LockitConstruct", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe std._Lockit* LockitConstruct(std._Lockit* p0, int p1);

	[DllImport("MSVCP100.dll", EntryPoint = "LockitDestruct", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void LockitDestruct(std._Lockit* p0);

	[DllImport("MSVCP100.dll", EntryPoint = "ThrowOutOfRange", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void ThrowOutOfRange(sbyte* p0);

	[DllImport("MSVCR100.dll", EntryPoint = "ExceptionConstruct", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe std.exception* ExceptionConstruct(std.exception* p0, std.exception* p1);

	[DllImport("MSVCR100.dll", EntryPoint = "ExceptionConstruct", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe std.exception* ExceptionConstruct(std.exception* p0, sbyte** p1);

	[DllImport("MSVCR100.dll", EntryPoint = "ExceptionDestruct", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void ExceptionDestruct(std.exception* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal static extern unsafe void* _getFiberPtrId();

	[DllImport("MSVCR100.dll", EntryPoint = "_amsg_exit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _amsg_exit(int p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal static extern void __security_init_cookie();

	[DllImport("KERNEL32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint p0);

	[DllImport("MSVCR100.dll", EntryPoint = "_cexit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	[DllImport("MSVCR100.dll", EntryPoint = "__FrameUnwindFilter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[DllImport("MSVCR100.dll", EntryPoint = "terminate", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void terminate();

	[SpecialName]
	internal unsafe static std._Exception_ptr* Construct(std._Exception_ptr* t, std._Exception_ptr* _Rhs)
	{
		// Copies through the runtime's own copy routine and returns t; every Construct here
		// returns its target so that calls can be chained.
		__ExceptionPtrCopy(t, _Rhs);
		return t;
	}

	internal unsafe static char* wmemmove(char* _S1, char* _S2, uint _N)
	{
		// _N counts 2-byte chars, so shifting left by one gives bytes: 5 chars move 10 bytes.
		// memmove copies correctly when the ranges overlap.
		return (char*)memmove(_S1, _S2, _N << 1);
	}

	internal unsafe static char* WideTraitsMove(char* _First1, char* _First2, uint _Count)
	{
		// Uses the same char-to-byte scaling as wmemmove.
		return (char*)memmove(_First1, _First2, _Count << 1);
	}

	/// <summary>
	/// Copies one 2-byte code unit.
	/// </summary>
	internal unsafe static void WideTraitsAssign(char* _Left, char* _Right)
	{
		*(short*)_Left = *(short*)_Right;
	}

	/// <summary>
	/// Counts the bytes before the first zero byte: "abc" gives 3, and an empty string gives 0
	/// without entering the loop. The text must be zero-terminated.
	/// </summary>
	internal unsafe static uint NarrowTraitsLength(sbyte* _First)
	{
		sbyte* ptr = _First;
		if (*_First != 0)
		{
			do
			{
				ptr++;
			}
			while (*ptr != 0);
		}
		return (uint)(ptr - _First);
	}

	internal unsafe static sbyte* NarrowTraitsMove(sbyte* _First1, sbyte* _First2, uint _Count)
	{
		// For narrow chars the count is already in bytes, so no scaling is applied.
		return (sbyte*)memmove(_First1, _First2, _Count);
	}

	internal unsafe static void NarrowTraitsAssign(sbyte* _Left, sbyte* _Right)
	{
		*_Left = *_Right;
	}

	/// <summary>
	/// Adopt stores nothing and GetContainer returns null, so this iterator kind keeps no link to a
	/// container.
	/// </summary>
	internal unsafe static void Adopt(std._Iterator_base0* t, void* parent)
	{
	}

	internal unsafe static std._Container_base0* GetContainer(std._Iterator_base0* t)
	{
		return null;
	}

	[SpecialName]
	internal unsafe static std._Iterator_base12* Construct(std._Iterator_base12* t, std._Iterator_base12* _Right)
	{
		*((int*)t) = 0;
		*(int*)((byte*)t + 4) = 0;
		// Both 4-byte words are zeroed first, so t holds no leftover bytes when Assign reads from
		// _Right.
		Assign(t, _Right);
		return t;
	}

	internal unsafe static void Destruct(std._Iterator_base12* t)
	{
	}

	/// <summary>
	/// Copies nothing and returns t unchanged.
	/// </summary>
	[SpecialName]
	internal unsafe static std.ay* Construct(std.ay* t, std.ay* other)
	{
		return t;
	}

	/// <summary>
	/// runtime_error, system_error and ios_base::failure each release only their base exception
	/// part, through ExceptionDestruct.
	/// </summary>
	internal unsafe static void Destruct(std.runtime_error* t)
	{
		ExceptionDestruct((std.exception*)t);
	}

	[SpecialName]
	internal unsafe static std.locale* Construct(std.locale* t, std.locale* _Right)
	{
		// Shares the facet pointer instead of copying the facet, and FacetIncref raises its
		// reference count so that both locales hold it.
		std.locale.facet* facet = *(std.locale.facet**)_Right;
		*(std.locale.facet**)t = facet;
		FacetIncref(facet);
		return t;
	}

	internal unsafe static void Destruct(std.system_error* t)
	{
		ExceptionDestruct((std.exception*)t);
	}

	internal unsafe static void Destruct(std.ios_base.failure* t)
	{
		ExceptionDestruct((std.exception*)t);
	}

	/// <summary>
	/// Copies the two 32-bit words of other into t.
	/// </summary>
	[SpecialName]
	internal unsafe static std.bm* Construct(std.bm* t, std.bm* other)
	{
		*(int*)t = *(int*)other;
		*((int*)t + 1) = *((int*)other + 1);
		return t;
	}

	/// <summary>
	/// The mutex starts with its critical section at offset 0, so the same pointer is cast to
	/// _RTL_CRITICAL_SECTION* for LeaveCriticalSection.
	/// </summary>
	internal unsafe static void UnlockImpl(Poco.MutexImpl* t)
	{
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)t);
	}

	/// <summary>
	/// Lock goes through LockImpl and Unlock goes straight to LeaveCriticalSection; callers keep
	/// each Lock paired with one Unlock.
	/// </summary>
	internal unsafe static void Lock(Poco.Mutex* t)
	{
		LockImpl((Poco.MutexImpl*)t);
	}

	internal unsafe static void Unlock(Poco.Mutex* t)
	{
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)t);
	}

	/// <summary>
	/// Fills a DiagnosticTool: offset 0 receives a new Poco mutex, and offset 4 receives a
	/// SystemDiagnosticRoot that holds a GCHandle to a new SystemDiagnostic. The root is built and
	/// stored while the mutex is held.
	/// </summary>
	internal unsafe static SystemConfiguratorInterface.DiagnosticTool* Construct(SystemConfiguratorInterface.DiagnosticTool* t)
	{
		// 24 bytes are requested for the mutex object; if @new returns null, the mutex pointer is
		// left null and MutexConstruct is not called.
		Poco.Mutex* buffer = (Poco.Mutex*)@new(24u);
		bool constructed = false;
		Poco.Mutex* mutex;
		try
		{
			if (buffer != null)
			{
				mutex = MutexConstruct(buffer);
			}
			else
			{
				mutex = null;
			}
			// constructed stays false only when MutexConstruct throws, and in that case the raw
			// block is returned through delete before the exception goes on.
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				delete(buffer);
			}
		}
		*(int*)t = (int)mutex;
		// The mutex pointer is stored at offset 0 before locking, because every later unlock reads
		// the pointer back from that slot.
		LockImpl((Poco.MutexImpl*)mutex);
		SystemConfiguratorNET.SystemDiagnostic diagnostic = new SystemConfiguratorNET.SystemDiagnostic();
		// The root is a 4-byte block that holds nothing but the handle value.
		SystemDiagnosticRoot* root = (SystemDiagnosticRoot*)@new(4u);
		bool rooted = false;
		SystemDiagnosticRoot* result;
		try
		{
			if (root != null)
			{
				// Alloc gives a normal (strong) handle, so the SystemDiagnostic stays alive until
				// Destruct(SystemDiagnosticRoot*) frees the handle.
				IntPtr handle = (IntPtr)GCHandle.Alloc(diagnostic);
				*(int*)root = handle.ToInt32();
				result = root;
			}
			else
			{
				result = null;
			}
			rooted = true;
		}
		finally
		{
			// If allocating the handle throws, the root block is freed and the exception
			// continues.
			if (!rooted)
			{
				delete(root);
			}
		}
		*(int*)((byte*)t + 4) = (int)result;
		// Unlocks through the pointer re-read from offset 0, the same one that was passed to
		// LockImpl.
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)*(int*)t);
		return t;
	}

	/// <summary>
	/// Tears down in reverse order. Under the mutex, the root's handle is freed, its block is
	/// deleted and the slot is cleared to 0; then the mutex is left, destroyed and deleted.
	/// </summary>
	internal unsafe static void Destruct(SystemConfiguratorInterface.DiagnosticTool* t)
	{
		LockImpl((Poco.MutexImpl*)*(int*)t);
		uint stored = (uint)(*(int*)((byte*)t + 4));
		// A zero slot means no root is stored, and the handle step is skipped.
		if (stored != 0u)
		{
			SystemDiagnosticRoot* root = (SystemDiagnosticRoot*)stored;
			*(int*)((byte*)t + 4) = 0;
			if (root != null)
			{
				Destruct(root);
				delete(root);
			}
		}
		// The critical section must be left before MutexDestruct, because the mutex is destroyed
		// right after.
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)*(int*)t);
		Poco.Mutex* mutex = (Poco.Mutex*)*(int*)t;
		if (mutex != null)
		{
			MutexDestruct(mutex);
			delete(mutex);
		}
	}

	/// <summary>
	/// Bit 0 of flags selects whether the memory is also freed: flags 1 destructs and deletes,
	/// while flags 0 only destructs.
	/// </summary>
	internal unsafe static void* DeletingDestruct(SystemDiagnosticRoot* t, uint flags)
	{
		Destruct(t);
		if ((flags & 1) != 0)
		{
			delete(t);
		}
		return t;
	}

	/// <summary>
	/// Uses the same flag rule as the root overload, applied to the mutex.
	/// </summary>
	internal unsafe static void* DeletingDestruct(Poco.Mutex* t, uint flags)
	{
		MutexDestruct(t);
		if ((flags & 1) != 0)
		{
			delete(t);
		}
		return t;
	}

	/// <summary>
	/// Does nothing unless both the tool handle and cfg are present. The mutex is released on both
	/// branches, also when the managed initialization throws.
	/// </summary>
	internal unsafe static void InitSystem(SystemConfiguratorInterface.DiagnosticTool* t, std.@string* workingFolder, std.@string* languageFolder, GPRConfiguration.RadarConfiguration* cfg)
	{
		// Offset 4 holds the SystemDiagnosticRoot pointer, read here as a number; 0 means the tool
		// has no root.
		LockImpl((Poco.MutexImpl*)*(int*)t);
		uint diagnostic = (uint)(*(int*)((byte*)t + 4));
		if (diagnostic != 0u && cfg != null)
		{
			try
			{
				System.Windows.Forms.Application.EnableVisualStyles();
				// cfg's first slot holds a GCHandle value, which is turned back into the managed
				// configuration object.
				GPRConfigurationNET.GPR_System_Configuration configuration = (GPRConfigurationNET.GPR_System_Configuration)GCHandle.FromIntPtr(new IntPtr(GetManagedConfiguration(cfg))).Target;
				sbyte* language;
				// std::string uses a small-string layout: capacity at offset 20, length at 16. A capacity
				// of 16 or more means the first 4 bytes point to heap text; otherwise the text is
				// inline in the object. For example, a 10-character path is read inline and a
				// 40-character path through the pointer.
				if ((uint)(*(int*)((byte*)languageFolder + 20)) >= 16u)
				{
					language = (sbyte*)*(int*)languageFolder;
				}
				else
				{
					language = (sbyte*)languageFolder;
				}
				sbyte* working;
				// Uses the same small-string test as for languageFolder, based on the 16-byte
				// inline buffer.
				if ((uint)(*(int*)((byte*)workingFolder + 20)) >= 16u)
				{
					working = (sbyte*)*(int*)workingFolder;
				}
				else
				{
					working = (sbyte*)workingFolder;
				}
				// new string(sbyte*) reads up to the zero terminator, not the length stored at
				// offset 16.
				GetTarget((SystemDiagnosticRoot*)diagnostic).InitSystem(new string(working), new string(language), configuration);
			}
			finally
			{
				LeaveCriticalSection((_RTL_CRITICAL_SECTION*)*(int*)t);
			}
		}
		else
		{
			LeaveCriticalSection((_RTL_CRITICAL_SECTION*)*(int*)t);
		}
	}

	internal unsafe static int AddSweep(SystemConfiguratorInterface.DiagnosticTool* t, int idChannel, int code, int clockCounter, int wheelStepCounter, short* data, int sweepSize)
	{
		// AddSweep, SetVisible and IsVisible each take the lock first and leave it in a finally
		// block, so a managed exception still unlocks.
		LockImpl((Poco.MutexImpl*)*(int*)t);
		SystemDiagnosticRoot* root = (SystemDiagnosticRoot*)*(int*)((byte*)t + 4);
		// -1 is returned unchanged when the tool has no root.
		int result = -1;
		try
		{
			if (root != null)
			{
				// The managed array is one element longer than the sweep, and samples go into indices
				// 1..sweepSize, so index 0 stays 0. For example, sweepSize 3 with data {7,8,9} gives
				// {0,7,8,9}. The consumer relies on this offset. A sweepSize of zero sends a one-element
				// array holding only 0, -1 an empty one, and a smaller one throws.
				short[] sweep = new short[sweepSize + 1];
				int index = 0;
				if (0 < sweepSize)
				{
					do
					{
						sweep[index + 1] = data[index];
						index++;
					}
					while (index < sweepSize);
				}
				// The array is passed by ref; if the callee replaces it, the replacement is not
				// read back here.
				result = GetTarget(root).AddSweep(idChannel, code, clockCounter, wheelStepCounter, ref sweep);
			}
		}
		finally
		{
			LeaveCriticalSection((_RTL_CRITICAL_SECTION*)*(int*)t);
		}
		return result;
	}

	/// <summary>
	/// true calls View and false calls Hide; when there is no root, neither runs.
	/// </summary>
	internal unsafe static void SetVisible(SystemConfiguratorInterface.DiagnosticTool* t, [MarshalAs(UnmanagedType.U1)] bool visible)
	{
		LockImpl((Poco.MutexImpl*)*(int*)t);
		SystemDiagnosticRoot* root = (SystemDiagnosticRoot*)*(int*)((byte*)t + 4);
		try
		{
			if (root != null)
			{
				if (visible)
				{
					GetTarget(root).View();
				}
				else
				{
					GetTarget(root).Hide();
				}
			}
		}
		finally
		{
			LeaveCriticalSection((_RTL_CRITICAL_SECTION*)*(int*)t);
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsVisible(SystemConfiguratorInterface.DiagnosticTool* t)
	{
		// Reads FormDiagnostic.Visible while holding the lock; the root pointer goes straight to
		// GetTarget, so the tool must have a root.
		LockImpl((Poco.MutexImpl*)*(int*)t);
		bool visible;
		try
		{
			visible = GetTarget((SystemDiagnosticRoot*)*(int*)((byte*)t + 4)).FormDiagnostic.Visible;
		}
		finally
		{
			LeaveCriticalSection((_RTL_CRITICAL_SECTION*)*(int*)t);
		}
		return visible;
	}

	/// <summary>
	/// A copy starts as an empty inline string (capacity 15, length 0, terminator) before Assign copies
	/// the whole source (offset 0, count uint.MaxValue meaning "to the end").
	/// </summary>
	[SpecialName]
	internal unsafe static std.@string* Construct(std.@string* t, std.@string* _Right)
	{
		*(int*)((byte*)t + 20) = 15;
		*(int*)((byte*)t + 16) = 0;
		*(sbyte*)t = 0;
		Assign(t, _Right, 0u, uint.MaxValue);
		return t;
	}

	/// <summary>
	/// Starts as an empty inline string, measures _Ptr up to its zero byte, and assigns that many
	/// bytes: "abcd" assigns 4.
	/// </summary>
	internal unsafe static std.@string* Construct(std.@string* t, sbyte* _Ptr)
	{
		*(int*)((byte*)t + 20) = 15;
		*(int*)((byte*)t + 16) = 0;
		*(sbyte*)t = 0;
		sbyte* ptr = _Ptr;
		if (*_Ptr != 0)
		{
			do
			{
				ptr++;
			}
			while (*ptr != 0);
		}
		Assign(t, _Ptr, (uint)(ptr - _Ptr));
		return t;
	}

	/// <summary>
	/// Heap text exists only when the capacity is 16 or more. It is deleted, and the object is put
	/// back to the empty inline state (capacity 15, length 0, terminator), so a second Destruct
	/// frees nothing.
	/// </summary>
	internal unsafe static void Destruct(std.@string* t)
	{
		if ((uint)(*(int*)((byte*)t + 20)) >= 16u)
		{
			delete((void*)*(int*)t);
		}
		*(int*)((byte*)t + 20) = 15;
		*(int*)((byte*)t + 16) = 0;
		*(sbyte*)t = 0;
	}

	/// <summary>
	/// The length is stored at offset 16 and does not count the terminator.
	/// </summary>
	internal unsafe static uint Size(std.@string* t)
	{
		return (uint)(*(int*)((byte*)t + 16));
	}

	/// <summary>
	/// wstring uses the same 16-byte inline buffer, which holds 7 two-byte chars plus a terminator;
	/// hence the capacity is 7.
	/// </summary>
	[SpecialName]
	internal unsafe static std.wstring* Construct(std.wstring* t, std.wstring* _Right)
	{
		*(int*)((byte*)t + 20) = 7;
		*(int*)((byte*)t + 16) = 0;
		*(short*)t = 0;
		Assign(t, _Right, 0u, uint.MaxValue);
		return t;
	}

	/// <summary>
	/// For wide strings, heap text exists from capacity 8 up; afterwards the object is reset to the
	/// empty inline state.
	/// </summary>
	internal unsafe static void Destruct(std.wstring* t)
	{
		if ((uint)(*(int*)((byte*)t + 20)) >= 8u)
		{
			delete((void*)*(int*)t);
		}
		*(int*)((byte*)t + 20) = 7;
		*(int*)((byte*)t + 16) = 0;
		*(short*)t = 0;
	}

	internal unsafe static uint Size(std.wstring* t)
	{
		return (uint)(*(int*)((byte*)t + 16));
	}

	/// <summary>
	/// Copies the two 32-bit words of _Right into t.
	/// </summary>
	[SpecialName]
	internal unsafe static std.cn* Construct(std.cn* t, std.cn* _Right)
	{
		*(int*)t = *(int*)_Right;
		*(int*)((byte*)t + 4) = *(int*)((byte*)_Right + 4);
		return t;
	}

	/// <summary>
	/// Each call allocates a new strong handle. The handle must be released once through
	/// Destruct(SystemDiagnosticRoot*).
	/// </summary>
	internal unsafe static SystemDiagnosticRoot* Construct(SystemDiagnosticRoot* result, SystemConfiguratorNET.SystemDiagnostic target)
	{
		// The handle value is kept as a 4-byte int, matching the root's single 4-byte slot.
		IntPtr ptr = (IntPtr)GCHandle.Alloc(target);
		*(int*)result = ptr.ToInt32();
		return result;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void Destruct(SystemDiagnosticRoot* t)
	{
		// Freeing the handle drops the root's reference to the SystemDiagnostic; the slot is then
		// zeroed.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)t));
		handle.Free();
		*(int*)t = 0;
	}

	[SecuritySafeCritical]
	internal unsafe static SystemConfiguratorNET.SystemDiagnostic GetTarget(SystemDiagnosticRoot* t)
	{
		// GCHandle.FromIntPtr rebuilds the handle from the stored int; a slot zeroed by Destruct
		// is not a valid handle, so the root must still be live.
		return (SystemConfiguratorNET.SystemDiagnostic)GCHandle.FromIntPtr(new IntPtr(*(int*)t)).Target;
	}

	/// <summary>
	/// The bit count is stored at offset 16; Empty compares the same field with 0.
	/// </summary>
	internal unsafe static uint Size(std.vector_bool* t)
	{
		return (uint)(*(int*)((byte*)t + 16));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool Empty(std.vector_bool* t)
	{
		return *(int*)((byte*)t + 16) == 0;
	}

	/// <summary>
	/// The element count is (end - begin) / 4 for 4-byte ints: begin 0x1000 and end 0x100C give 3.
	/// </summary>
	internal unsafe static uint Size(std.vector_int* t)
	{
		return (uint)(*(int*)((byte*)t + 4) - *(int*)t >> 2);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool Empty(std.vector_int* t)
	{
		return *(int*)t == *(int*)((byte*)t + 4);
	}

	/// <summary>
	/// Returns begin + _Pos * 4 without comparing _Pos with Size, so _Pos must already be below it.
	/// </summary>
	internal unsafe static int* At(std.vector_int* t, uint _Pos)
	{
		return (int*)((byte*)(*(int*)t) + (int)(_Pos * 4));
	}

	/// <summary>
	/// Measures _Ptr up to its zero byte and passes that length to the three-argument Assign.
	/// </summary>
	internal unsafe static std.@string* Assign(std.@string* t, sbyte* _Ptr)
	{
		sbyte* ptr = _Ptr;
		if (*_Ptr != 0)
		{
			do
			{
				ptr++;
			}
			while (*ptr != 0);
		}
		return Assign(t, _Ptr, (uint)(ptr - _Ptr));
	}

	/// <summary>
	/// These allocator and helper types carry no state here: their constructors return the target
	/// unchanged and their destructors do nothing.
	/// </summary>
	internal unsafe static std.cw* Construct(std.cw* t, std.allocator_char* _Al)
	{
		return t;
	}

	internal unsafe static void Destruct(std.cw* t)
	{
	}

	internal unsafe static std.allocator_char* Construct(std.allocator_char* t)
	{
		return t;
	}

	[SpecialName]
	internal unsafe static std.allocator_char* Construct(std.allocator_char* t, std.allocator_char* other)
	{
		return t;
	}

	internal unsafe static std.cz* Construct(std.cz* t, std.allocator_wchar_t* _Al)
	{
		return t;
	}

	internal unsafe static void Destruct(std.cz* t)
	{
	}

	[SpecialName]
	internal unsafe static std.allocator_wchar_t* Construct(std.allocator_wchar_t* t, std.allocator_wchar_t* other)
	{
		return t;
	}

	[SpecialName]
	internal unsafe static std.ct* Construct(std.ct* t, std.ct* other)
	{
		return t;
	}

	/// <summary>
	/// The iterator points at the first storage word, with bit offset 0.
	/// </summary>
	internal unsafe static std._Vb_iterator* Begin(std.vector_bool* t, std._Vb_iterator* result)
	{
		*(int*)result = *(int*)t;
		*(int*)((byte*)result + 4) = 0;
		return result;
	}

	/// <summary>
	/// count is ignored; delete frees the block by its pointer alone.
	/// </summary>
	internal unsafe static void Deallocate(std.allocator_char* t, sbyte* _Ptr, uint count)
	{
		delete(_Ptr);
	}

	/// <summary>
	/// Sets the length at offset 16, then writes a 2-byte zero just after the last char: _Newsize 3
	/// puts the terminator at byte 6. Below capacity 8 the inline buffer is used, otherwise the
	/// heap one.
	/// </summary>
	internal unsafe static void Eos(std.wstring* t, uint _Newsize)
	{
		*(int*)((byte*)t + 16) = (int)_Newsize;
		char* ptr;
		if ((uint)(*(int*)((byte*)t + 20)) >= 8u)
		{
			ptr = (char*)*(int*)t;
		}
		else
		{
			ptr = (char*)t;
		}
		*(short*)((byte*)ptr + (_Newsize << 1)) = 0;
	}

	/// <summary>
	/// As with the narrow allocator, count is ignored and the block is freed through delete.
	/// </summary>
	internal unsafe static void Deallocate(std.allocator_wchar_t* t, char* _Ptr, uint count)
	{
		delete(_Ptr);
	}

	[SpecialName]
	internal unsafe static std.da* Construct(std.da* t, std.da* other)
	{
		return t;
	}

	/// <summary>
	/// An iterator is a word pointer at offset 0 and a bit index from 0 to 31 at offset 4.
	/// </summary>
	internal unsafe static std._Vb_iterator* Construct(std._Vb_iterator* t, uint* _Ptr, std._Container_base0* _Mypvbool)
	{
		*(int*)t = (int)_Ptr;
		*(int*)((byte*)t + 4) = 0;
		return t;
	}

	/// <summary>
	/// Moves by _Off bits and keeps the bit index in 0..31, carrying whole words into the pointer
	/// in 4-byte steps.
	/// </summary>
	internal unsafe static std._Vb_iterator* Advance(std._Vb_iterator* t, int _Off)
	{
		int num;
		// Handles a backward move past the start of the current word. With bit 2 and _Off -5, num
		// is -3, the pointer moves back 4 bytes, and the bit becomes -3 & 31 = 29.
		if (_Off < 0 && (uint)(*(int*)((byte*)t + 4)) < (uint)(-_Off))
		{
			num = _Off + (*(int*)((byte*)t + 4));
			*(int*)t += -4 - (-1 - num >> 5 << 2);
			*(int*)((byte*)t + 4) = num & 0x1F;
		}
		else
		{
			// Handles forward moves and backward moves that stay in the word. With bit 30 and _Off
			// 5, num is 35, so the pointer moves 35 >> 5 = 1 word (4 bytes) and the bit becomes 3.
			num = _Off + (*(int*)((byte*)t + 4));
			*(int*)t += num >> 5 << 2;
			*(int*)((byte*)t + 4) = num & 0x1F;
		}
		return t;
	}

	/// <summary>
	/// Copies the word pointer and the bit offset from _Right.
	/// </summary>
	internal unsafe static std._Vb_reference* Construct(std._Vb_reference* t, std._Vb_iter_base* _Right)
	{
		*(int*)t = *(int*)_Right;
		*(int*)((byte*)t + 4) = *(int*)((byte*)_Right + 4);
		return t;
	}

	internal unsafe static uint MaxSize(std.@string* t)
	{
		return uint.MaxValue - 1;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool Inside(std.@string* t, sbyte* _Ptr)
	{
		if (_Ptr != null)
		{
			sbyte* ptr;
			if ((uint)(*(int*)((byte*)t + 20)) >= 16u)
			{
				ptr = (sbyte*)*(int*)t;
			}
			else
			{
				ptr = (sbyte*)t;
			}
			if ((nuint)_Ptr >= (nuint)ptr)
			{
				sbyte* ptr2;
				if ((uint)(*(int*)((byte*)t + 20)) >= 16u)
				{
					ptr2 = (sbyte*)*(int*)t;
				}
				else
				{
					ptr2 = (sbyte*)t;
				}
				if ((nuint)(*(int*)((byte*)t + 16) + (nint)ptr2) > (nuint)_Ptr)
				{
					return true;
				}
			}
		}
		return false;
	}

	internal unsafe static uint MaxSize(std.wstring* t)
	{
		return int.MaxValue - 1;
	}

	/// <summary>
	/// Stores the word pointer and the bit offset as given; unlike Advance, _Off is not reduced to
	/// 0..31.
	/// </summary>
	internal unsafe static std._Vb_iter_base* Construct(std._Vb_iter_base* t, uint* _Ptr, uint _Off, std._Container_base0* _Mypvbool)
	{
		*(int*)t = (int)_Ptr;
		*(int*)((byte*)t + 4) = (int)_Off;
		return t;
	}

	internal unsafe static uint* GetPointer(std._Vb_reference* t)
	{
		return *(uint**)t;
	}

	/// <summary>
	/// Bit offset 5 gives mask 0x20.
	/// </summary>
	internal unsafe static uint Mask(std._Vb_reference* t)
	{
		return 1u << *(int*)((byte*)t + 4);
	}

	internal unsafe static uint MaxSize(std.allocator_char* t)
	{
		return uint.MaxValue;
	}

	internal unsafe static char* Allocate(std.allocator_wchar_t* t, uint _Count)
	{
		return (char*)Allocate(_Count, null);
	}

	internal unsafe static uint MaxSize(std.allocator_wchar_t* t)
	{
		return int.MaxValue;
	}

	/// <summary>
	/// __native_dllmain_reason is uint.MaxValue while native DllMain has not run; 1 and 0 are the
	/// Windows process attach and detach reasons.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NativeDllMainCalled()
	{
		return __native_dllmain_reason != uint.MaxValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NativeDllMainAttaching()
	{
		return __native_dllmain_reason == 1u;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NativeDllMainDetaching()
	{
		return __native_dllmain_reason == 0u;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NativeVcclritCalled()
	{
		return __native_vcclrit_reason != uint.MaxValue;
	}

	/// <summary>
	/// True when DllMain has not run, when the vcclrit reason is set, or when DllMain is running
	/// for a reason other than process attach or detach.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsSafeForManagedInitialization()
	{
		return __native_dllmain_reason == uint.MaxValue || __native_vcclrit_reason != uint.MaxValue || (__native_dllmain_reason != 1u && __native_dllmain_reason != 0u);
	}

	/// <summary>
	/// Carries both the first load failure and the error that followed while handling it.
	/// </summary>
	internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
	{
		throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage)
	{
		throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
	{
		throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
	}

	internal static void RegisterModuleUninitializer(EventHandler handler)
	{
		CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	/// <summary>
	/// Reads the 16-byte Windows GUID layout: a 4-byte field, two 2-byte fields, then eight single
	/// bytes.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static Guid FromGUID(_GUID* guid)
	{
		byte* bytes = (byte*)guid;
		return new Guid(*(uint*)bytes, *(ushort*)(bytes + 4), *(ushort*)(bytes + 6), bytes[8], bytes[9], bytes[10], bytes[11], bytes[12], bytes[13], bytes[14], bytes[15]);
	}

	/// <summary>
	/// Ignores cookie and returns 0.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static int DoNothing(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInitializationNeeded()
	{
		// Initialization is needed when a per-process part exists and is not done, or when a
		// native part exists, is not done, and native startup is still uninitialized.
		return (HasPerProcess() && !initializedPerProcess) || (HasNative() && !initializedNative && __native_startup_state == __enative_startup_state.__uninitialized);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInitialized()
	{
		return initialized;
	}

	internal static void ResetInitialized()
	{
		moduleInitialized = 0;
	}

	internal static void ResetUninitialized()
	{
		moduleUninitialized = 0;
	}

	internal static void ResetEntered()
	{
		entered = false;
	}

	internal static void ResetVtablesState()
	{
		vtablesState = CrtImplementationDetails.Progress.State.NotStarted;
	}

	internal static void ResetNativeState()
	{
		nativeState = CrtImplementationDetails.Progress.State.NotStarted;
	}

	internal static void ResetPerAppDomainState()
	{
		perAppDomainState = CrtImplementationDetails.Progress.State.NotStarted;
	}

	internal static void ResetPerProcessState()
	{
		perProcessState = CrtImplementationDetails.Progress.State.NotStarted;
	}

	/// <summary>
	/// The message is stored before the stage runs, so a failure during the stage reports this
	/// text; InitializeUninitializer follows the same pattern.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void InitializeDefaultAppDomain(CrtImplementationDetails.LanguageSupport* t)
	{
		SetTarget((StringRoot*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeDefaultDomain();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void InitializeUninitializer(CrtImplementationDetails.LanguageSupport* t)
	{
		SetTarget((StringRoot*)t, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(new EventHandler(DomainUnload));
	}

	[SecurityCritical]
	internal static void UninitializeAppDomain()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Runs the exit callbacks and then clears the startup flags, so a later load starts from the
	/// uninitialized state. _cexit runs only when ownsNativeStartup is set.
	/// </summary>
	[SecurityCritical]
	internal unsafe static int UninitializeDefaultDomain(void* cookie)
	{
		_exit_callback();
		initializedPerProcess = false;
		if (ownsNativeStartup)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			ownsNativeStartup = false;
		}
		initializedNative = false;
		return 0;
	}

	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		// The work runs only after initialization, and Interlocked.Exchange lets a single caller
		// through until moduleUninitialized is reset.
		if (moduleInitialized != 0 && Interlocked.Exchange(ref moduleUninitialized, 1) == 0)
		{
			// The domain count is decremented first, and only the caller that brings it to 0 also
			// tears down the default domain.
			bool lastDomain = Interlocked.Decrement(ref appDomainCount) == 0;
			UninitializeAppDomain();
			if (lastDomain)
			{
				UninitializeDefaultDomain();
			}
		}
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void Cleanup(CrtImplementationDetails.LanguageSupport* t, Exception innerException)
	{
		// Undoes the count raised by Initialize; any failure here is rethrown as a nested load
		// exception that carries both the original error and the new one.
		try
		{
			bool lastDomain = Interlocked.Decrement(ref appDomainCount) == 0;
			UninitializeAppDomain();
			if (lastDomain)
			{
				UninitializeDefaultDomain();
			}
		}
		catch (Exception ex)
		{
			ThrowNestedModuleLoadException(innerException, ex);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	[SecurityCritical]
	internal unsafe static CrtImplementationDetails.LanguageSupport* Construct(CrtImplementationDetails.LanguageSupport* t)
	{
		// LanguageSupport begins with a StringRoot, which holds the current failure message.
		Construct((StringRoot*)t);
		return t;
	}

	[SecurityCritical]
	internal unsafe static void Destruct(CrtImplementationDetails.LanguageSupport* t)
	{
		Destruct((StringRoot*)t);
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void Initialize(CrtImplementationDetails.LanguageSupport* t)
	{
		// counted records whether the count was raised, so that Cleanup undoes only an increment
		// that happened.
		bool counted = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetTarget((StringRoot*)t, "The C++ module failed to load.\n");
			// The increment and counted are set in a finally inside a constrained region, so a
			// thread abort cannot separate them.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref appDomainCount);
				counted = true;
			}
			// A failure in _Initialize reaches the catch blocks below.
			_Initialize(t);
		}
		catch (Exception ex)
		{
			if (counted)
			{
				Cleanup(t, ex);
			}
			// The thrown message is the last text stored through SetTarget, starting with the
			// generic one set above.
			ThrowModuleLoadException(GetTarget((StringRoot*)t), ex);
		}
		catch
		{
			// This block receives throws that are not Exception objects, so no inner exception is
			// passed on.
			if (counted)
			{
				Cleanup(t, null);
			}
			ThrowModuleLoadException(GetTarget((StringRoot*)t), null);
		}
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static StringRoot* Construct(StringRoot* t)
	{
		// Starts with a normal handle whose target is null; SetTarget later swaps the target
		// without allocating a new handle.
		IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
		*(int*)t = ptr.ToInt32();
		return t;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void Destruct(StringRoot* t)
	{
		// Frees the handle and zeroes the slot, so the StringRoot no longer refers to any message.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)t));
		handle.Free();
		*(int*)t = 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static StringRoot* SetTarget(StringRoot* t, string value)
	{
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)t));
		handle.Target = value;
		return t;
	}

	[SecuritySafeCritical]
	internal unsafe static string GetTarget(StringRoot* t)
	{
		return (string)GCHandle.FromIntPtr(new IntPtr(*(int*)t)).Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static ValueType GetLockHandle()
	{
		// Returns the GCHandle boxed as ValueType, or null when no lock handle is set.
		if (lockHandle != null)
		{
			return GCHandle.FromIntPtr(new IntPtr(lockHandle));
		}
		return null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void SetLock(object value)
	{
		// The field is cleared before AllocLockHandle fills it for value.
		lockHandle = null;
		AllocLockHandle(value);
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsLockValid()
	{
		return GetLock() != null;
	}

	/// <summary>
	/// Reference-counted shared lock: the first user creates the lock object and the count restarts
	/// at 0. When the count returns to 0, FreeLockHandle is called.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void AddLockRef()
	{
		if (!IsLockValid())
		{
			SetLock(new object());
			lockRefCount = 0;
		}
		lockRefCount++;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void RemoveLockRef()
	{
		// Each call must match an earlier AddLockRef; the count is not checked for going below 0.
		lockRefCount--;
		if (lockRefCount == 0)
		{
			FreeLockHandle();
		}
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void AcquireLock()
	{
		// GetLock supplies the Monitor object, so AcquireLock and ReleaseLock need it to exist;
		// TryAcquireLock and TryReleaseLock check this first.
		Monitor.Enter(GetLock());
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseLock()
	{
		Monitor.Exit(GetLock());
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryAcquireLock()
	{
		// Returns whether the Monitor was entered, so a caller releases only after a true result.
		bool result = false;
		if (IsLockValid())
		{
			AcquireLock();
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryReleaseLock()
	{
		bool result = false;
		if (IsLockValid())
		{
			ReleaseLock();
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool InitializeLock()
	{
		// Each InitializeLock adds one reference, which UninitializeLock removes.
		AddLockRef();
		return IsLockValid();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void UninitializeLock()
	{
		RemoveLockRef();
	}

	/// <summary>
	/// Appends func to an exit list given by its encoded begin and end and its capacity in 4-byte
	/// entries. Returns 0 when func was added, and -1 when func is null, no lock exists, or memory
	/// runs out.
	/// </summary>
	[SecurityCritical]
	internal unsafe static int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, delegate*<void>** __ponexitend_e, delegate*<void>** __ponexitbegin_e)
	{
		delegate*<void> registered = null;
		if (func == null)
		{
			return -1;
		}
		if (TryAcquireLock())
		{
			try
			{
				try
				{
					delegate*<void>* begin = (delegate*<void>*)DecodePointer(*__ponexitbegin_e);
					delegate*<void>* end = (delegate*<void>*)DecodePointer(*__ponexitend_e);
					// used is the filled part of the list, in bytes.
					int used = (int)((byte*)end - (byte*)begin);
					// Grows when the filled entries reach the capacity: size 32 with 128 used
					// bytes gives 31 < 32.
					if (*__pexit_list_size - 1u < (uint)used >> 2)
					{
						try
						{
							// Grows by the current byte size, but by at most 2048 bytes: 32
							// entries (128 bytes) become 64, and 1024 entries (4096 bytes) become
							// 1536.
							uint bytes = *__pexit_list_size * 4u;
							uint grow = bytes < 2048u ? bytes : 2048u;
							IntPtr block = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(bytes + grow)));
							// end is rebuilt from the new block and the saved byte offset, because
							// ReAllocHGlobal may move the block.
							end = (delegate*<void>*)((byte*)block.ToPointer() + used);
							begin = (delegate*<void>*)block.ToPointer();
							uint size = *__pexit_list_size;
							*__pexit_list_size = size + (512u < size ? 512u : size);
						}
						catch (OutOfMemoryException)
						{
							// If the large growth throws OutOfMemoryException, a second try adds
							// only 16 bytes, that is, 4 entries.
							IntPtr block = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(*__pexit_list_size * 4u + 16u)));
							// end is shifted by the same distance the block moved.
							end = (delegate*<void>*)((byte*)end + ((byte*)block.ToPointer() - (byte*)begin));
							begin = (delegate*<void>*)block.ToPointer();
							*__pexit_list_size = *__pexit_list_size + 4u;
						}
					}
					*end = func;
					// Each entry takes 4 bytes, as in the capacity arithmetic above.
					end = (delegate*<void>*)((byte*)end + 4);
					// registered is set and both ends are stored back encoded only after the
					// append; if the second reallocation also fails, the outer catch leaves the
					// list fields unchanged.
					registered = func;
					*__ponexitbegin_e = (delegate*<void>*)EncodePointer(begin);
					*__ponexitend_e = (delegate*<void>*)EncodePointer(end);
				}
				catch (OutOfMemoryException)
				{
				}
			}
			finally
			{
				// The lock is released whether or not the append succeeded, and registered tells
				// the two outcomes apart afterwards.
				TryReleaseLock();
			}
			if (registered != null)
			{
				return 0;
			}
		}
		return -1;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		// The list is set up only if the lock exists: 128 bytes hold 32 entries, and begin equals
		// end for an empty list.
		if (InitializeLock())
		{
			IntPtr block = Marshal.AllocHGlobal(128);
			__onexitbegin_m = EncodePointer(block.ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size = 32u;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_app_domain()
	{
		// Unlike _initatexit_m, this returns 1 even when no lock exists, in which case the list
		// fields are left as they were.
		if (InitializeLock())
		{
			IntPtr block = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = EncodePointer(block.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetModuleHandle()
	{
		// Uses the module that defines ThisModule as the scope for resolving tokens.
		return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
	{
		// The value passed in is a method token, not a callable address; it is resolved in this
		// module and its native entry point is returned.
		IntPtr functionPointer = GetModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
