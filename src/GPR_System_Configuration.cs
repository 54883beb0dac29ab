namespace GPRConfigurationNET
{
	/// <summary>
	/// The radar system's configuration, handed to the diagnostic as it is. This module calls none
	/// of its members, so none are declared here.
	/// </summary>
	public class GPR_System_Configuration
	{
	}
}
