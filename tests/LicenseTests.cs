/*
 * These xUnit tests issue licences by setting the writable RW properties and calling
 * BuildLicenseXML. Each licence XML is then parsed by a fresh License, and the tests check the
 * validation result, error code and message. They cover the field round trip, application
 * parameters, malformed XML, signature tampering, server and executable matching, expiry with a
 * grace period, and loading from a file, a folder and the registry. The registry test writes under
 * HKEY_LOCAL_MACHINE, so it needs write access there.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using TalroVel.MiForms;
using Xunit;

namespace LicenseInstaller.Tests
{
	public class LicenseTests
	{
		// Issues a licence through the library's own issuing code; an empty server makes an executable licence.
		private static License Issue( string strServer, DateTime dExpiration, int nGracePeriod, params string[] executables )
		{
			License xIssuer = new License();
			xIssuer.LicensorRW = "TalroVel";
			xIssuer.LicenseeRW = "Smith & Sons";
			xIssuer.SeatsRW = 5;
			// Granted is set 100 days back so it comes before every expiration these tests use;
			// the earliest of those is 30 days ago.
			xIssuer.GrantedRW = DateTime.Today.AddDays( -100 );
			xIssuer.ExpirationRW = dExpiration;
			xIssuer.GracePeriodRW = nGracePeriod;
			xIssuer.DemoRW = false;
			xIssuer.ServerRW = strServer;
			// With no names passed, the list stays empty, as it does for the server licences in
			// the server theory.
			xIssuer.ExecutableNamesRW.AddRange( executables );
			return xIssuer;
		}

		private static string IssueXML( string strServer, DateTime dExpiration, params string[] executables )
		{
			// The grace period is fixed at 0 and no application parameters are added.
			License xIssuer = Issue( strServer, dExpiration, 0, executables );
			xIssuer.BuildLicenseXML( null );
			return xIssuer.LicenseXML;
		}

		[Fact]
		public void IssuedLicenseParsesAndValidates()
		{
			// The names are given in mixed case. The parsed licence reports them in lower case,
			// and "other.exe" validates against "Other.exe" with an empty server.
			License xIssuer = Issue( "", DateTime.Today.AddDays( 30 ), 7, "App.exe", "Other.exe" );
			xIssuer.AllowForms = false;
			xIssuer.AllowEnterpriseApps = true;
			Hashtable xParams = new Hashtable();
			xParams[ "FeatureLevel" ] = "2";
			xParams[ "Edition" ] = "Gold";
			// The hashtable entries are embedded in the XML and read back through
			// GetApplicationParameter. The test expects FeatureLevel "2" to produce
			// LicenseLevel.Basic.
			xIssuer.BuildLicenseXML( xParams );

			License xLicense = new License( xIssuer.LicenseXML );

			Assert.True( xLicense.ValidateLicense( "", "other.exe" ) );
			Assert.True( xLicense.Valid );
			Assert.Equal( LicenseFailure.None, xLicense.ErrorCode );
			Assert.Equal( "TalroVel", xLicense.Licensor );
			Assert.Equal( "Smith & Sons", xLicense.Licensee );
			Assert.Equal( 5, xLicense.Seats );
			Assert.Equal( DateTime.Today.AddDays( -100 ), xLicense.Granted );
			Assert.Equal( DateTime.Today.AddDays( 30 ), xLicense.Expiration );
			Assert.Equal( 7, xLicense.GracePeriod );
			Assert.False( xLicense.Demo );
			Assert.Equal( new[] { "app.exe", "other.exe" }, xLicense.ExecutableNames );
			Assert.Equal( "Gold", xLicense.GetApplicationParameter( "Edition" ) );
			Assert.Equal( LicenseLevel.Basic, xLicense.Level );
			Assert.False( xLicense.AllowForms );
			Assert.True( xLicense.AllowEnterpriseApps );
			// AllowDataReplication is never set on the issuer and still reads false.
			Assert.False( xLicense.AllowDataReplication );
		}

		[Fact]
		public void MalformedXmlFailsWithXmlError()
		{
			// The truncated XML already fails in the constructor, which sets ErrorCode to XML.
			// ValidateLicense then still returns false.
			License xLicense = new License( "<License><LicenseDetails>" );

			Assert.Equal( LicenseFailure.XML, xLicense.ErrorCode );
			Assert.StartsWith( "The license is not valid XML: ", xLicense.ErrorMessage );
			Assert.False( xLicense.ValidateLicense( "", "app.exe" ) );
		}

		[Fact]
		public void SignatureCoversTheDetailsAndAcceptsMD5()
		{
			string strXML = IssueXML( "", DateTime.Today.AddDays( 30 ), "app.exe" );

			// Changing Seats from 5 to 50 breaks the signature, which shows that Seats is part of
			// the signed content.
			License xChanged = new License( strXML.Replace( "<Seats>5</Seats>", "<Seats>50</Seats>" ) );
			Assert.False( xChanged.ValidateLicense( "", "app.exe" ) );
			Assert.Equal( LicenseFailure.Signature, xChanged.ErrorCode );
			Assert.Equal( "The license signature is not valid.", xChanged.ErrorMessage );

			License xSigner = new License( strXML );
			// Signing the same XML with the second argument set to true produces a different
			// signature string, and that signature must also validate.
			string strMD5 = strXML.Replace( xSigner.Signature, xSigner.Sign( strXML, true ) );
			Assert.NotEqual( strXML, strMD5 );
			Assert.True( new License( strMD5 ).ValidateLicense( "", "app.exe" ) );
		}

		/// <summary>
		/// The cases cover an exact name matched case-insensitively, a regular expression when
		/// ServerRegexRW is set, "*" for any host, and an IP address matched against "localhost"
		/// when IPAddressRW is set. A name mismatch must fail with LicenseFailure.Server.
		/// </summary>
		[Theory]
		[InlineData( "srv01", false, false, "SRV01", LicenseFailure.None )]
		[InlineData( @"^srv\d+$", true, false, "srv07", LicenseFailure.None )]
		[InlineData( "*", false, false, "anyhost", LicenseFailure.None )]
		[InlineData( "127.0.0.1", false, true, "localhost", LicenseFailure.None )]
		[InlineData( "srv01", false, false, "srv02", LicenseFailure.Server )]
		public void ServerLicenseMatchesServer( string strLicensed, bool bRegex, bool bIPAddress, string strServer, LicenseFailure xExpected )
		{
			License xIssuer = Issue( strLicensed, DateTime.Today.AddDays( 30 ), 0 );
			xIssuer.ServerRegexRW = bRegex;
			xIssuer.IPAddressRW = bIPAddress;
			xIssuer.BuildLicenseXML( null );
			License xLicense = new License( xIssuer.LicenseXML );

			// The one-argument ValidateLicense overload checks the server only.
			Assert.Equal( xExpected == LicenseFailure.None, xLicense.ValidateLicense( strServer ) );
			Assert.Equal( xExpected, xLicense.ErrorCode );
		}

		/// <summary>
		/// Executable names match case-insensitively, and "*" accepts any name. A mismatch must
		/// fail with LicenseFailure.Executable.
		/// </summary>
		[Theory]
		[InlineData( "App.exe", "APP.EXE", LicenseFailure.None )]
		[InlineData( "*", "anything.exe", LicenseFailure.None )]
		[InlineData( "App.exe", "other.exe", LicenseFailure.Executable )]
		public void ExecutableLicenseMatchesExecutable( string strLicensed, string strExename, LicenseFailure xExpected )
		{
			License xLicense = new License( IssueXML( "", DateTime.Today.AddDays( 30 ), strLicensed ) );

			Assert.Equal( xExpected == LicenseFailure.None, xLicense.ValidateLicense( "", strExename ) );
			Assert.Equal( xExpected, xLicense.ErrorCode );
		}

		[Fact]
		public void ExpiredLicenseIsValidOnlyWithinGracePeriod()
		{
			// The licence expired 30 days ago and has a 10-day grace period, so it is past the
			// grace period and fails with Expiration.
			License xIssuer = Issue( "", DateTime.Today.AddDays( -30 ), 10, "app.exe" );
			xIssuer.BuildLicenseXML( null );
			License xExpired = new License( xIssuer.LicenseXML );
			Assert.False( xExpired.ValidateLicense( "", "app.exe" ) );
			Assert.Equal( LicenseFailure.Expiration, xExpired.ErrorCode );
			Assert.Equal( "The license has expired.", xExpired.ErrorMessage );

			xIssuer = Issue( "", DateTime.Today.AddDays( -2 ), 10, "app.exe" );
			xIssuer.BuildLicenseXML( null );
			License xGrace = new License( xIssuer.LicenseXML );
			Assert.True( xGrace.ValidateLicense( "", "app.exe" ) );
			Assert.True( xGrace.InGracePeriod );
			// The licence expired 2 days ago and has a 10-day grace period, so it is still valid,
			// it is in grace, and 10 - 2 = 8 days remain.
			Assert.Equal( 8, xGrace.DaysRemaining );
		}

		[Fact]
		public void GetLicenseFromFileReadsTheFile()
		{
			string strFile = Path.GetTempFileName();
			try
			{
				File.WriteAllText( strFile, IssueXML( "", DateTime.Today.AddDays( 30 ), "app.exe" ) );
				License xLicense = new License();
				Assert.True( xLicense.GetLicenseFromFile( strFile, "", "app.exe" ) );
				Assert.Equal( "Smith & Sons", xLicense.Licensee );
			}
			finally
			{
				File.Delete( strFile );
			}

			License xMissing = new License();
			// The temporary file was deleted in the finally block, so the same path is now
			// missing. The message names the product that was asked for.
			Assert.False( xMissing.GetLicenseFromFile( strFile, "", "app.exe" ) );
			Assert.Equal( "No license was found for product app.exe.", xMissing.ErrorMessage );
		}

		[Fact]
		public void GetLicenseFromPathPicksTheLatestValidLicense()
		{
			string strPath = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() );
			Directory.CreateDirectory( strPath );
			try
			{
				License xLicense = new License();
				// An empty folder returns false.
				Assert.False( xLicense.GetLicenseFromPath( strPath, "", "app.exe" ) );

				File.WriteAllText( Path.Combine( strPath, "a.xml" ), IssueXML( "", DateTime.Today.AddDays( 30 ), "app.exe" ) );
				File.WriteAllText( Path.Combine( strPath, "b.xml" ), IssueXML( "", DateTime.Today.AddDays( 90 ), "app.exe" ) );
				File.WriteAllText( Path.Combine( strPath, "c.xml" ), IssueXML( "", DateTime.Today.AddDays( -30 ), "app.exe" ) );
				File.WriteAllText( Path.Combine( strPath, "d.xml" ), IssueXML( "", DateTime.Today.AddDays( 60 ), "app.exe" ) );

				// Of four licences expiring in 30, 90, -30 and 60 days, the one expiring in 90
				// days wins. This is file b.xml, not the last file by name, and the expired c.xml
				// is ignored.
				Assert.True( xLicense.GetLicenseFromPath( strPath, "", "app.exe" ) );
				Assert.True( xLicense.Valid );
				Assert.Equal( DateTime.Today.AddDays( 90 ), xLicense.Expiration );
			}
			finally
			{
				Directory.Delete( strPath, true );
			}
		}

		[Fact]
		public void GetLicenseFromRegistryLooksUpServerProductAndDefault()
		{
			const string strBase = @"SOFTWARE\TalroVel";
			bool bExisted = Registry.LocalMachine.OpenSubKey( strBase ) != null;
			RegistryKey xKey = Registry.LocalMachine.CreateSubKey( strBase + @"\Licenses" );
			try
			{
				// Values are named after a server or a product. The unnamed default value holds a
				// licence for executable "*" that expires in 60 days.
				xKey.SetValue( "srv01", IssueXML( "srv01", DateTime.Today.AddDays( 30 ) ) );
				xKey.SetValue( "app.exe", IssueXML( "", DateTime.Today.AddDays( 30 ), "app.exe" ) );
				xKey.SetValue( "", IssueXML( "", DateTime.Today.AddDays( 60 ), "*" ) );
				xKey.Flush();

				License xLicense = new License();
				Assert.True( xLicense.GetLicenseFromRegistry( "srv01" ) );
				Assert.Equal( "srv01", xLicense.Server );

				Assert.True( xLicense.GetLicenseFromRegistry( "", "app.exe" ) );
				// A product with its own value gets that licence (30 days) rather than the default
				// (60 days).
				Assert.Equal( DateTime.Today.AddDays( 30 ), xLicense.Expiration );

				Assert.True( xLicense.GetLicenseFromRegistry( "", "unlisted.exe" ) );
				// A product without its own value falls back to the default value.
				Assert.Equal( DateTime.Today.AddDays( 60 ), xLicense.Expiration );

				License xNone = new License();
				// A server without its own value fails with NoLicenseFound, even though a default
				// value exists.
				Assert.False( xNone.GetLicenseFromRegistry( "srv99" ) );
				Assert.Equal( LicenseFailure.NoLicenseFound, xNone.ErrorCode );
				Assert.Equal( "No license was found for server srv99.", xNone.ErrorMessage );
			}
			finally
			{
				// Cleanup removes only the three values this test added, and removes the base key
				// only if it was absent before the test.
				foreach( string strName in new[] { "srv01", "app.exe", "" } )
					xKey.DeleteValue( strName, false );
				xKey.Close();
				if( !bExisted )
					Registry.LocalMachine.DeleteSubKeyTree( strBase );
			}
		}
	}
}
