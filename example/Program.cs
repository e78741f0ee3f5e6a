/*
 * Reads a licence from a file, a folder or the registry, depending on the first argument, and
 * passes the optional server and product arguments to the lookup. It then prints each licence
 * field and the error details to the console. The process exit code reports whether the licence is
 * valid.
 */
using System;
using System.IO;
using TalroVel.MiForms;

namespace LicenseCheck
{
	// Usage: LicenseCheck.exe [SOURCE [SERVER [PRODUCT]]]
	// SOURCE is a licence file, a folder of licences or the word "registry".
	internal class Program
	{
		private static int Main( string[] args )
		{
			// With no arguments, the library's default licence path is used. A missing server or
			// product becomes an empty string, not null.
			string strSource = args.Length > 0 ? args[ 0 ] : License.DefaultLicensePath();
			string strServer = args.Length > 1 ? args[ 1 ] : "";
			string strProduct = args.Length > 2 ? args[ 2 ] : "";
			License xLicense = new License();

			// The match is exact and case-sensitive, so "Registry" is treated as a path. Any path
			// that is not an existing directory goes to GetLicenseFromFile, including a path that
			// does not exist at all.
			if( strSource == "registry" )
				xLicense.GetLicenseFromRegistry( strServer, strProduct );
			else if( Directory.Exists( strSource ) )
				xLicense.GetLicenseFromPath( strSource, strServer, strProduct );
			else
				xLicense.GetLicenseFromFile( strSource, strServer, strProduct );

			Console.WriteLine( "Valid: " + xLicense.Valid );
			Console.WriteLine( "Licensee: " + xLicense.Licensee );
			Console.WriteLine( "Licensor: " + xLicense.Licensor );
			Console.WriteLine( "Seats: " + xLicense.Seats );
			// A licence without an expiration prints "never" instead of a date.
			Console.WriteLine( "Expiration: " + ( xLicense.Expires ? xLicense.Expiration.ToShortDateString() : "never" ) );
			Console.WriteLine( "DaysRemaining: " + xLicense.DaysRemaining );
			Console.WriteLine( "InGracePeriod: " + xLicense.InGracePeriod );
			Console.WriteLine( "Level: " + xLicense.Level );
			Console.WriteLine( "AllowForms: " + xLicense.AllowForms );
			Console.WriteLine( "AllowEnterpriseApps: " + xLicense.AllowEnterpriseApps );
			Console.WriteLine( "AllowDataReplication: " + xLicense.AllowDataReplication );
			Console.WriteLine( "ErrorCode: " + xLicense.ErrorCode );
			Console.WriteLine( "ErrorMessage: " + xLicense.ErrorMessage );

			// Exit code 0 means the licence is valid and 1 means it is not, so scripts can test
			// the result without parsing the output.
			return xLicense.Valid ? 0 : 1;
		}
	}
}
