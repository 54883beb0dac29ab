/*
 * Declares the module's native C++ types as opaque value types of fixed size, so managed code can
 * hold them as locals and pass pointers to Module1, which reads and writes their fields by byte
 * offset. It also declares the native start-up state that Module1's start-up code tests and sets.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Native types of the module, laid out as the 32-bit build kept them; only their sizes are known.

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct SystemDiagnosticRoot
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct StringRoot
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _GUID
{
}

/// <summary>
/// LockImpl treats a MutexImpl* as a pointer to this type and passes it to EnterCriticalSection, so
/// MutexImpl has to be at least this size; both are 24 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct _RTL_CRITICAL_SECTION
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _s__ThrowInfo
{
}

/// <summary>
/// InitializeDefaultDomain moves the state to __initialized only when it finds __uninitialized, and
/// only in that case does the module take ownership of the native start-up.
/// </summary>
internal enum __enative_startup_state
{
	__uninitialized,
	__initializing,
	__initialized
}

namespace SystemConfiguratorInterface
{
	/// <summary>
	/// Bytes 0 to 3 hold the address of the tool's Poco.Mutex and bytes 4 to 7 the
	/// SystemDiagnosticRoot that GetTarget turns into the SystemDiagnostic; Destruct zeroes the
	/// second slot, and a zero there makes AddSweep return -1.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct DiagnosticTool
	{
	}
}

namespace GPRConfiguration
{
	/// <summary>
	/// The 4 bytes hold the configuration's GCHandle as an int, written by Construct and reset to
	/// zero by Destruct; IntPtr.ToInt32 throws OverflowException for a handle value that doesn't
	/// fit in 32 bits.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	[NativeCppClass]
	internal struct RadarConfiguration
	{
	}
}

namespace CrtImplementationDetails
{
	/// <summary>
	/// ModuleConstructor keeps one on the stack for the duration of Initialize and destroys it in a
	/// finally block, so a failed start-up still releases it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	[NativeCppClass]
	internal struct LanguageSupport
	{
	}
}

namespace Poco
{
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct Mutex
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct MutexImpl
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 44)]
	[NativeCppClass]
	internal struct SystemException
	{
	}
}

namespace std
{
	/// <summary>
	/// Offset 0 holds either a heap pointer or up to 15 chars and a terminator inline, offset 16
	/// the length and offset 20 the capacity; a capacity of 16 or more means heap. Assign gives a
	/// 32-char text capacity 32 | 15 = 47 and a 48-byte block.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct @string
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct wstring
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct ay
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct bm
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 20)]
	[NativeCppClass]
	internal struct vector_bool
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 12)]
	[NativeCppClass]
	internal struct vector_int
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct cn
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct allocator_char
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct allocator_wchar_t
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct ct
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct cw
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct cz
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct da
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct _Vb_iterator
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct _Vb_reference
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct _Vb_iter_base
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	[NativeCppClass]
	internal struct locale
	{
		[StructLayout(LayoutKind.Sequential, Size = 8)]
		[NativeCppClass]
		internal struct facet
		{
		}
	}

	[StructLayout(LayoutKind.Sequential, Size = 12)]
	[NativeCppClass]
	internal struct exception
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 12)]
	[NativeCppClass]
	internal struct runtime_error
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 20)]
	[NativeCppClass]
	internal struct system_error
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 56)]
	[NativeCppClass]
	internal struct ios_base
	{
		[StructLayout(LayoutKind.Sequential, Size = 20)]
		[NativeCppClass]
		internal struct failure
		{
		}
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	[NativeCppClass]
	internal struct _Lockit
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct _Exception_ptr
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct _Iterator_base0
	{
	}

	/// <summary>
	/// Assign copies only the first 4 of the 8 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct _Iterator_base12
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	[NativeCppClass]
	internal struct _Container_base0
	{
	}
}
