using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
	internal unsafe static void LockImpl(Poco.MutexImpl* t)
	{
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)t);
	}

	/// <summary>
	/// Assigns _Count chars from _Ptr. Up to 15 chars stay inline; a longer text gets a heap block of
	/// capacity _Count|15 and the old block, if any, is freed. Text that lies inside the string
	/// itself is assigned by offset, so it is moved before anything is freed.
	/// </summary>
	internal unsafe static std.@string* Assign(std.@string* t, sbyte* _Ptr, uint _Count)
	{
		if (Inside(t, _Ptr))
		{
			sbyte* data = (uint)(*(int*)((byte*)t + 20)) >= 16u ? (sbyte*)*(int*)t : (sbyte*)t;
			return Assign(t, t, (uint)(_Ptr - data), _Count);
		}
		if ((uint)(*(int*)((byte*)t + 20)) < _Count)
		{
			uint capacity = _Count | 15u;
			sbyte* block = (sbyte*)@new(capacity + 1u);
			if ((uint)(*(int*)((byte*)t + 20)) >= 16u)
			{
				delete((void*)*(int*)t);
			}
			*(int*)t = (int)block;
			*(int*)((byte*)t + 20) = (int)capacity;
		}
		sbyte* ptr = (uint)(*(int*)((byte*)t + 20)) >= 16u ? (sbyte*)*(int*)t : (sbyte*)t;
		NarrowTraitsMove(ptr, _Ptr, _Count);
		*(int*)((byte*)t + 16) = (int)_Count;
		ptr[_Count] = 0;
		return t;
	}

	/// <summary>
	/// Assigns _Right from _Roff on, at most _Count chars; uint.MaxValue means to the end.
	/// </summary>
	internal unsafe static std.@string* Assign(std.@string* t, std.@string* _Right, uint _Roff, uint _Count)
	{
		uint num = (uint)(*(int*)((byte*)_Right + 16)) - _Roff;
		if (num < _Count)
		{
			_Count = num;
		}
		sbyte* ptr = (uint)(*(int*)((byte*)_Right + 20)) >= 16u ? (sbyte*)*(int*)_Right : (sbyte*)_Right;
		if (t == _Right)
		{
			// A part of the string itself always fits in place.
			NarrowTraitsMove(ptr, ptr + _Roff, _Count);
			*(int*)((byte*)t + 16) = (int)_Count;
			ptr[_Count] = 0;
			return t;
		}
		return Assign(t, ptr + _Roff, _Count);
	}

	/// <summary>
	/// The wide form of Assign: 7 chars stay inline, a longer text gets a block from Allocate.
	/// </summary>
	internal unsafe static std.wstring* Assign(std.wstring* t, std.wstring* _Right, uint _Roff, uint _Count)
	{
		uint num = (uint)(*(int*)((byte*)_Right + 16)) - _Roff;
		if (num < _Count)
		{
			_Count = num;
		}
		char* ptr = ((uint)(*(int*)((byte*)_Right + 20)) >= 8u ? (char*)*(int*)_Right : (char*)_Right) + _Roff;
		if ((uint)(*(int*)((byte*)t + 20)) < _Count)
		{
			uint capacity = _Count | 7u;
			std.allocator_wchar_t al;
			char* block = Allocate(&al, capacity + 1u);
			if ((uint)(*(int*)((byte*)t + 20)) >= 8u)
			{
				delete((void*)*(int*)t);
			}
			*(int*)t = (int)block;
			*(int*)((byte*)t + 20) = (int)capacity;
		}
		WideTraitsMove((uint)(*(int*)((byte*)t + 20)) >= 8u ? (char*)*(int*)t : (char*)t, ptr, _Count);
		Eos(t, _Count);
		return t;
	}

	internal unsafe static void* Allocate(uint _Count, char* _Ptr)
	{
		return @new(_Count << 1);
	}

	internal unsafe static std._Iterator_base12* Assign(std._Iterator_base12* t, std._Iterator_base12* _Right)
	{
		*(int*)t = *(int*)_Right;
		return t;
	}

	/// <summary>
	/// Like SystemDiagnosticRoot, the configuration holds a strong GC handle to its managed object,
	/// released once through Destruct(RadarConfiguration*).
	/// </summary>
	internal unsafe static GPRConfiguration.RadarConfiguration* Construct(GPRConfiguration.RadarConfiguration* t, GPRConfigurationNET.GPR_System_Configuration configuration)
	{
		IntPtr ptr = (IntPtr)GCHandle.Alloc(configuration);
		*(int*)t = ptr.ToInt32();
		return t;
	}

	internal unsafe static void Destruct(GPRConfiguration.RadarConfiguration* t)
	{
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)t));
		handle.Free();
		*(int*)t = 0;
	}
}
