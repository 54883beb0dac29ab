/*
 * Checks the layout of std.string and std.wstring through Module1: text up to the inline limit
 * stays inside the struct, longer text gets a heap block, a copy owns a separate block, and Assign
 * reuses a block the new text fits in. Text picks the inline bytes or the pointer at offset 0 by
 * the capacity at offset 20, and checks the terminator at Size.
 */
using Xunit;

public unsafe class NativeStringTests
{
	private const string Long = "a text longer than fifteen chars";

	private static string Text(std.@string* s)
	{
		sbyte* data = *(int*)((byte*)s + 20) >= 16 ? (sbyte*)*(int*)s : (sbyte*)s;
		Assert.Equal(0, data[Module1.Size(s)]);
		return new string(data, 0, (int)Module1.Size(s));
	}

	[Fact]
	public void ShortTextStaysInlineAndLongTextGetsItsOwnBlockBelowTwoGiB()
	{
		std.@string inline, heap, copy;
		DiagnosticToolTests.Construct(&inline, "short");
		DiagnosticToolTests.Construct(&heap, Long);
		// An inline @string always reports capacity 15.
		Assert.Equal(15, *(int*)((byte*)&inline + 20));
		Assert.Equal("short", Text(&inline));
		Assert.True(*(int*)((byte*)&heap + 20) >= Long.Length);
		Assert.True(*(int*)&heap > 0);
		Assert.Equal(Long, Text(&heap));
		Module1.Construct(&copy, &heap);
		// The copy gets its own block, which is why it stays readable after the original is
		// destroyed.
		Assert.NotEqual(*(int*)&heap, *(int*)&copy);
		Assert.Equal(Long, Text(&copy));
		Module1.Destruct(&heap);
		Assert.Equal(Long, Text(&copy));
		Module1.Destruct(&copy);
		Module1.Construct(&copy, &inline);
		Assert.Equal("short", Text(&copy));
		Module1.Destruct(&copy);
		Module1.Destruct(&inline);
	}

	[Fact]
	public void AssignGrowsReusesAndTakesTextFromInsideItself()
	{
		std.@string s;
		DiagnosticToolTests.Construct(&s, "short");
		fixed (byte* text = System.Text.Encoding.ASCII.GetBytes(Long + "\0"))
		{
			Module1.Assign(&s, (sbyte*)text);
		}
		Assert.Equal(Long, Text(&s));
		int block = *(int*)&s;
		fixed (byte* text = System.Text.Encoding.ASCII.GetBytes("tiny\0"))
		{
			Module1.Assign(&s, (sbyte*)text);
		}
		// Capacity 47 holds "tiny", so Assign writes into the same block instead of allocating.
		Assert.Equal(block, *(int*)&s);
		Assert.Equal("tiny", Text(&s));
		// Text inside the string is counted to its end at most.
		Module1.Assign(&s, (sbyte*)*(int*)&s + 2, 40u);
		// Offset 2 of "tiny" leaves 4 - 2 = 2 chars, so the count of 40 is cut to 2 and "ny" is
		// moved to the front in place.
		Assert.Equal("ny", Text(&s));
		Module1.Destruct(&s);
		// A destroyed string reports size 0, and the test destroys it a second time.
		Assert.Equal(0u, Module1.Size(&s));
		Module1.Destruct(&s);
	}

	[Fact]
	public void WideCopyTakesInlineAndHeapText()
	{
		std.wstring inline, heap, copy;
		// The 22-char text is placed by hand in a 23-char block from Allocate (46 bytes), with
		// capacity 22 marking heap storage.
		string text = "wide text beyond seven";
		*(int*)&heap = (int)Module1.Allocate((uint)text.Length + 1, null);
		*(int*)((byte*)&heap + 20) = text.Length;
		fixed (char* chars = text)
		{
			Module1.WideTraitsMove((char*)*(int*)&heap, chars, (uint)text.Length);
		}
		Module1.Eos(&heap, (uint)text.Length);
		Module1.Construct(&copy, &heap);
		Assert.Equal(text, new string((char*)*(int*)&copy));
		Assert.NotEqual(*(int*)&heap, *(int*)&copy);
		Module1.Destruct(&copy);
		*(int*)((byte*)&inline + 20) = 7;
		// Capacity 7 marks inline storage; Eos records the length 3 before the three chars are
		// written in front of it.
		Module1.Eos(&inline, 3);
		*(char*)&inline = 'a';
		*((char*)&inline + 1) = 'b';
		*((char*)&inline + 2) = 'c';
		Module1.Construct(&copy, &inline);
		Assert.Equal("abc", new string((char*)&copy));
		Module1.Destruct(&copy);
		Module1.Destruct(&heap);
	}
}
