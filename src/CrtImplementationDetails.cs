using System;

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Method, Inherited = false)] internal sealed class ModuleInitializerAttribute : Attribute { }
}

// The C++/CLI runtime's managed classes that the module start-up and unload use.
namespace CrtImplementationDetails
{
	internal class Progress
	{
		internal enum State
		{
			NotStarted,
			Started,
			Completed
		}
	}

	internal class ThisModule
	{
	}

	public class ModuleLoadException : Exception
	{
		public ModuleLoadException(string message)
			: base(message)
		{
		}

		public ModuleLoadException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	/// <summary>
	/// Raised when the clean-up after a failed load fails too: the first failure is the inner
	/// exception and the clean-up's is NestedException.
	/// </summary>
	public class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
			: base(message, innerException)
		{
			NestedException = nestedException;
		}

		public Exception NestedException { get; }
	}

	internal sealed class ModuleUninitializer
	{
		internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

		/// <summary>
		/// The handler runs when the process exits or the domain unloads, whichever comes first; a
		/// handler that may see both makes the second call a no-op itself.
		/// </summary>
		internal void AddHandler(EventHandler handler)
		{
			AppDomain.CurrentDomain.DomainUnload += handler;
			AppDomain.CurrentDomain.ProcessExit += handler;
		}
	}
}
