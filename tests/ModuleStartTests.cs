/*
 * Checks that loading the module ran its start-up, and that a second DomainUnload leaves
 * appDomainCount at zero.
 */
using System;
using Xunit;

public class ModuleStartTests
{
	[Fact]
	public void ModuleStartsWhenLoadedAndDomainUnloadTearsDownOnce()
	{
		Assert.True(Module1.IsInitialized());
		Assert.True(Module1.IsLockValid());
		Assert.Equal(1, Module1.appDomainCount);
		Module1.DomainUnload(null, EventArgs.Empty);
		Assert.False(Module1.IsLockValid());
		Assert.Equal(0, Module1.appDomainCount);
		Module1.DomainUnload(null, EventArgs.Empty);
		Assert.Equal(0, Module1.appDomainCount);
	}
}
