/*
 * A plain exception type that carries only a message and an optional inner exception, through the
 * three standard constructors.
 */
using System;
namespace Microsoft.WindowsMobile
{
	public class ApplicationLauncherEnableException : Exception
	{
		public ApplicationLauncherEnableException()
		{
		}

		public ApplicationLauncherEnableException(string message)
			: base(message)
		{
		}

		public ApplicationLauncherEnableException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
