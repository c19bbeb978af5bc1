/*
 * Stand-in for the outside installer core's reporting types. The program uses several names for
 * one status, so each pair below shares its value: a status set under one name reads the same
 * under the other.
 */
namespace Xamarin.Web.Installer.Reporting
{
	public enum InstallationStatus
	{
		None,
		Success,
		Failed,
		Failure = Failed,
		Cancelled,
		Aborted = Cancelled,
		UnhandledException,
		WindowsInstallerFinished,
	}

	public enum InstallationFailureCause
	{
		None,
		NoError = None,
		Exception,
	}
}
