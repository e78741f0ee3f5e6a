/*
 * Defines the failure codes and licence levels that licence checks report.
 */
namespace LicenseInstaller
{
	public enum LicenseFailure
	{
		None,
		XML,
		Signature,
		IPResolve,
		Server,
		Executable,
		Expiration,
		NoLicenseFound
	}

	public enum LicenseLevel
	{
		Professional,
		Basic,
		Department
	}
}
