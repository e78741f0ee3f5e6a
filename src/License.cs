/*
 * Reads, builds, signs and checks XML license documents that grant use of listed executables or of
 * a server to a licensee. ParseLicense clears all state and then fills the fields from the XML.
 * ValidateLicense must run afterwards; it checks a parse error, the signature, the server or
 * executable match and the expiration with its grace period, in that order. The first failure is
 * recorded in ErrorCode and ErrorMessage. BuildLicenseXML works the other way: it writes the
 * fields to XML and signs the details block through Sign. The GetLicenseFrom methods load
 * candidate text from a file, a folder or the local machine registry, then parse and validate each
 * candidate.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using TalroVel.MiForms;
using System.Windows.Forms;
using System.Resources;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.Win32;
using LicenseInstaller;

namespace TalroVel.MiForms
{
	public class License
	{
		/// <summary>
		/// Appended to the details text before hashing in Sign, so a signature matches only when it
		/// was made with this same value.
		/// </summary>
		private string _strSecret = "LICENSE_SIGNING_SECRET_PLACEHOLDER";
		/// <summary>
		/// Subkey under HKEY_LOCAL_MACHINE read by GetLicenseFromRegistry. Its values are named by
		/// server or by executable, and the key's default value serves as the fallback.
		/// </summary>
		private string _strBaseRegistryKey = @"SOFTWARE\TalroVel\Licenses";
		private string _strLicense = "";
		private bool _bExpires = true;
		private bool _bDemo = true;
		private string _strLicensor;
		private string _strLicensee;
		private DateTime _dGranted;
		private DateTime _dExpiration;
		private string _strExecutableName; // can be used for backwards compatibility - single executable
		/// <summary>
		/// Lower-cased names from the Executables element. An entry of * allows any executable.
		/// </summary>
		private List<string> _ExecutableNames = new List<string>();
		private string _strServer;
		private bool _bServerRegex;
		/// <summary>
		/// When true, ValidateLicense compares the Server value with the first DNS address of the
		/// given host instead of with the host name.
		/// </summary>
		private bool _bIPAddress;
		private int _nSeats;
		private int _nGracePeriod;
		/// <summary>
		/// Set only by ValidateLicense, when the expiration date has passed but the grace days have
		/// not.
		/// </summary>
		private bool _bInGracePeriod;
		private string _strSignature;
		private bool _bValid;
		private LicenseFailure _xErrorCode;
		private string _strErrorMessage = "";
		private int _MaxServerUsersPerCustomer = 0;
		private int _MaxServerUsers = 0;
		private int _MaxServerCustomers = 0;
		/// <summary>
		/// Set from the FeatureLevel application parameter. Any other value leaves it as it was.
		/// </summary>
		LicenseLevel _Level;
        bool _AllowMEA = false;
		bool _AllowDataRep = false;
		/// <summary>
		/// Defaults to true, and ClearLicenseDetails resets it to true, so forms stay allowed
		/// unless the XML holds FormsAllowed 0.
		/// </summary>
		bool _AllowForms = true;

		/// <summary>
		/// Builds the CommonApplicationData\TalroVel\Licenses path. Errors while creating the
		/// folder are ignored, so the returned path may not exist.
		/// </summary>
		public static string DefaultLicensePath()
		{
			var path = System.Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData );
			path = System.IO.Path.Combine( path, "TalroVel" );
			path = System.IO.Path.Combine( path, "Licenses" );

			try
			{
				System.IO.Directory.CreateDirectory( path );
			}
			catch
			{
			}

			return path;
		}

		public string LicenseXML
		{
			get { return _strLicense; }
		}

		public string Licensor
		{
			get { return _strLicensor; }
		}

		/// <summary>
		/// The internal read-write twins of the public getters let code inside the assembly set the
		/// fields before calling BuildLicenseXML.
		/// </summary>
		internal string LicensorRW
		{
			get { return _strLicensor; }
			set { _strLicensor = value; }
		}

		public string Licensee
		{
			get { return _strLicensee; }
		}

		internal string LicenseeRW
		{
			get { return _strLicensee; }
			set { _strLicensee = value; }
		}

		public DateTime Granted
		{
			get { return _dGranted; }
		}

		internal DateTime GrantedRW
		{
			get { return _dGranted; }
			set { _dGranted = value; }
		}

		public bool Expires
		{
			get { return _bExpires; }
		}

		internal bool ExpiresRW
		{
			get { return _bExpires; }
			set { _bExpires = value; }
		}

		public bool Demo
		{
			get { return _bDemo; }
		}

		internal bool DemoRW
		{
			get { return _bDemo; }
			set { _bDemo = value; }
		}

		public DateTime Expiration
		{
			get { return _dExpiration; }
		}

		internal DateTime ExpirationRW
		{
			get { return _dExpiration; }
			set { _dExpiration = value; }
		}

		public string ExecutableName
		{
			get { return _strExecutableName; }
		}

		internal string ExecutableNameRW
		{
			get { return _strExecutableName; }
			set { _strExecutableName = value; }
		}

		public string[] ExecutableNames
		{
			get { return _ExecutableNames.ToArray(); }
		}

		/// <summary>
		/// Returns the live list, so callers can add names in place. The public ExecutableNames
		/// returns an array copy instead.
		/// </summary>
		internal List<string> ExecutableNamesRW
		{
			get { return _ExecutableNames; }
		}

		public string Server
		{
			get { return _strServer; }
		}

		internal string ServerRW
		{
			get { return _strServer; }
			set { _strServer = value; }
		}

		public bool ServerRegex
		{
			get { return _bServerRegex; }
		}

		internal bool ServerRegexRW
		{
			get { return _bServerRegex; }
			set { _bServerRegex = value; }
		}

		public bool IPAddress
		{
			get { return _bIPAddress; }
		}

		internal bool IPAddressRW
		{
			get { return _bIPAddress; }
			set { _bIPAddress = value; }
		}

		public int Seats
		{
			get { return _nSeats; }
		}

		internal int SeatsRW
		{
			get { return _nSeats; }
			set { _nSeats = value; }
		}

		public int GracePeriod
		{
			get { return _nGracePeriod; }
		}

		internal int GracePeriodRW
		{
			get { return _nGracePeriod; }
			set { _nGracePeriod = value; }
		}

		public bool InGracePeriod
		{
			get { return _bInGracePeriod; }
		}

		public string Signature
		{
			get { return _strSignature; }
			set { _strSignature = value; }
		}

		public bool Valid
		{
			get { return _bValid; }
		}

		public LicenseFailure ErrorCode
		{
			get { return _xErrorCode; }
		}

		public string ErrorMessage
		{
			get { return _strErrorMessage; }
		}

		/// <summary>
		/// Counts whole days to the expiration, or to expiration plus the grace days when in grace,
		/// and adds one. For example, 2.5 days left truncates to 2 and returns 3. An expiry a few
		/// hours ago gives a small negative span that truncates to 0 and returns 1.
		/// </summary>
		public int DaysRemaining
		{
			get
			{
				if( _bInGracePeriod )
				{
					DateTime expiration = _dExpiration.AddDays( _nGracePeriod );
					TimeSpan span = expiration.Subtract( DateTime.Now );

					return ( int )span.TotalDays + 1;
				}
				else
				{
					return ( int )_dExpiration.Subtract( DateTime.Now ).TotalDays + 1;
				}
			}
		}

		public int MaxServerUsersPerCustomer
		{
			get { return _MaxServerUsersPerCustomer; }
			set { _MaxServerUsersPerCustomer = value; }
		}

		public int MaxServerUsers
		{
			get { return _MaxServerUsers; }
			set { _MaxServerUsers = value; }
		}

		public int MaxServerCustomers
		{
			get { return _MaxServerCustomers; }
			set { _MaxServerCustomers = value; }
		}

		public License() { }

		public License( string strLicense )
		{
			ParseLicense( strLicense );
		}

		/// <summary>
		/// Copies the license data from another instance. The executable list object itself is
		/// assigned, so changes to one list show in both. Validity, error state and Level are not
		/// taken over.
		/// </summary>
		public License( License xlic )
		{
			_bDemo = xlic.Demo;
			_bExpires = xlic.Expires;
			_bIPAddress = xlic.IPAddress;
			_bServerRegex = xlic.ServerRegex;
			_dExpiration = xlic.Expiration;
			_dGranted = xlic.Granted;
			_nGracePeriod = xlic.GracePeriod;
			_nSeats = xlic.Seats;
			_strExecutableName = xlic.ExecutableName;
			_ExecutableNames = xlic.ExecutableNamesRW;
			_strLicensee = xlic.Licensee;
			_strLicensor = xlic.Licensor;
			_strServer = xlic.Server;
			_MaxServerCustomers = xlic.MaxServerCustomers;
			_MaxServerUsers = xlic.MaxServerUsers;
			_MaxServerUsersPerCustomer = xlic.MaxServerUsersPerCustomer;
			_strLicense = xlic.LicenseXML;
			_strSignature = xlic.Signature;
			_AllowMEA = xlic.AllowEnterpriseApps;
			_AllowForms = xlic.AllowForms;
			_AllowDataRep = xlic.AllowDataReplication;
		}

		/// <summary>
		/// Escapes the five XML special characters. Ampersand goes first so the entities added
		/// afterwards are not escaped again; for example, a&amp;&lt;b becomes a&amp;amp;&amp;lt;b.
		/// </summary>
		private string XMLizeString( string baseString )
		{
			baseString = baseString.Replace( @"&", @"&amp;" );
			baseString = baseString.Replace( @"<", @"&lt;" );
			baseString = baseString.Replace( @">", @"&gt;" );
			baseString = baseString.Replace( "\"", @"&quot;" );
			baseString = baseString.Replace( @"'", @"&apos;" );

			return baseString;
		}

		/// <summary>
		/// Writes the current fields as a LicenseDetails block, signs that block with SHA-1, and
		/// wraps block and signature in a License root stored as LicenseXML. Only licensor and
		/// licensee are escaped; executable names, the server and parameter keys and values are
		/// written as given.
		/// </summary>
		internal void BuildLicenseXML( Hashtable xAppParams )
		{
			System.Text.StringBuilder sbDetails = new StringBuilder();
			System.Text.StringBuilder sbLicense = new StringBuilder();

			sbDetails.Append( "  <LicenseDetails>\n" );
			sbDetails.Append( "    <Licensor>" + XMLizeString( _strLicensor ) + "</Licensor>\n" );
			sbDetails.Append( "    <Licensee>" + XMLizeString( _strLicensee ) + "</Licensee>\n" );
			sbDetails.Append( "    <Seats>" + _nSeats + "</Seats>\n" );
			// Dates use month/day/year with literal slashes so that ParseLicenseDate can read them
			// back whatever the current culture is.
			sbDetails.Append( "    <Granted>" + _dGranted.ToString( "MM'/'dd'/'yyyy" ) + "</Granted>\n" );
			// A license that does not expire writes neither Expiration nor GracePeriod, and
			// ParseLicense then reads Expires as false.
			if( _bExpires )
			{
				sbDetails.Append( "    <Expiration>" + _dExpiration.ToString( "MM'/'dd'/'yyyy" ) + "</Expiration>\n" );
				sbDetails.Append( "    <GracePeriod>" + _nGracePeriod.ToString() + "</GracePeriod>\n" );
			}
			if( _bDemo )
				sbDetails.Append( "    <Demo>true</Demo>\n" );
			else
				sbDetails.Append( "    <Demo>false</Demo>\n" );
			// An empty server means an executable license. Otherwise the server, its flags and any
			// nonzero limits are written in place of the executables.
			if( _strServer == "" )
			{
				sbDetails.Append( "    <Executables>\n" );
				foreach( string s in _ExecutableNames )
				{
					sbDetails.Append( "      <Executable>" + s + "</Executable>\n" );
				}
				sbDetails.Append( "    </Executables>\n" );
			}
			else
			{
				sbDetails.Append( "    <Server" );
				if( _bIPAddress )
					sbDetails.Append( " IPAddress=\"true\"" );
				if( _bServerRegex )
					sbDetails.Append( " Regex=\"true\"" );
				sbDetails.Append( ">" + _strServer + "</Server>\n" );
				if( _MaxServerCustomers != 0 )
				{
					sbDetails.Append( "    <MaxCustomers>" );
					sbDetails.Append( _MaxServerCustomers.ToString() );
					sbDetails.Append( "</MaxCustomers>\n" );
				}
				if( _MaxServerUsers != 0 )
				{
					sbDetails.Append( "    <MaxUsers>" );
					sbDetails.Append( _MaxServerUsers.ToString() );
					sbDetails.Append( "</MaxUsers>\n" );
				}
				if( _MaxServerUsersPerCustomer != 0 )
				{
					sbDetails.Append( "    <MaxUsersPerCustomer>" );
					sbDetails.Append( _MaxServerUsersPerCustomer.ToString() );
					sbDetails.Append( "</MaxUsersPerCustomer>\n" );
				}
			}
			// Each hashtable key becomes an element name under ApplicationParameters, which
			// GetApplicationParameter reads back.
			if( xAppParams != null && xAppParams.Count > 0 )
			{								
				sbDetails.Append( "    <ApplicationParameters>\n" );
				foreach( string s in xAppParams.Keys )
				{
					sbDetails.Append( "      <" + s + ">" + xAppParams[ s ] +"</" + s + ">\n" );
				}
				sbDetails.Append( "    </ApplicationParameters>\n" );
			}

			if( _AllowMEA )
				sbDetails.Append( "    <MEAAllowed>1</MEAAllowed>\n" );
			else
				sbDetails.Append( "    <MEAAllowed>0</MEAAllowed>\n" );

			if( _AllowDataRep )
				sbDetails.Append( "    <DataReplicationAllowed>1</DataReplicationAllowed>\n" );
			else
				sbDetails.Append( "    <DataReplicationAllowed>0</DataReplicationAllowed>\n" );

			if( _AllowForms )
				sbDetails.Append( "    <FormsAllowed>1</FormsAllowed>\n" );
			else
				sbDetails.Append( "    <FormsAllowed>0</FormsAllowed>\n" );
			

			sbDetails.Append( "  </LicenseDetails>\n" );
			{
				// Sign strips everything up to the opening tag and from the closing tag on.
				// Signing the bare block here and the full document in ValidateSignature therefore
				// hashes the same inner text.
				string strDetails = sbDetails.ToString();
				_strSignature = Sign( strDetails, false );

				sbLicense.Append( "<?xml version=\"1.0\"?>\n<License>\n" );
				sbLicense.Append( strDetails );
				sbLicense.Append( "  <Signature>" + _strSignature + "</Signature>\n" );
				sbLicense.Append( "</License>\n" );
				_strLicense = sbLicense.ToString();
			}
		}

		/// <summary>
		/// Reads the first month/day/year triple of numbers; text without one gives
		/// DateTime.MinValue. An out-of-range part such as month 13 makes the DateTime constructor
		/// throw, which ParseLicense records as an XML error.
		/// </summary>
		private DateTime ParseLicenseDate( string strDate )
		{
			Match m = Regex.Match( strDate, @"(\d+)/(\d+)/(\d+)" );
			if( !m.Success )
				return DateTime.MinValue;

			int month = int.Parse( m.Groups[ 1 ].Value );
			int day = int.Parse( m.Groups[ 2 ].Value );
			int year = int.Parse( m.Groups[ 3 ].Value );

			return new DateTime( year, month, day );
		}

		/// <summary>
		/// Resets every parsed field and the error state, so a reused instance carries nothing from
		/// a previous license. _Level is not reset here.
		/// </summary>
		private void ClearLicenseDetails()
		{
			_bDemo = false;
			_bExpires = false;
			_bInGracePeriod = false;
			_bIPAddress = false;
			_bServerRegex = false;
			_bValid = false;
			_dExpiration = DateTime.MinValue;
			_dGranted = DateTime.MinValue;
			_ExecutableNames.Clear();
			_MaxServerCustomers = 0;
			_MaxServerUsers = 0;
			_MaxServerUsersPerCustomer = 0;
			_nGracePeriod = 0;
			_nSeats = 0;
			_strErrorMessage = "";
			_strExecutableName = "";
			_strLicense = "";
			_strLicensee = "";
			_strLicensor = "";
			_strServer = "";
			_strSignature = "";
			_xErrorCode = LicenseFailure.None;
			_AllowMEA = false;
			_AllowForms = true;
			_AllowDataRep = false;
		}

		public LicenseLevel Level
		{
			get { return _Level; }
		}

		public bool AllowEnterpriseApps
		{
			get { return _AllowMEA; }
			internal set { _AllowMEA = value; }
		}

		public bool AllowDataReplication
		{
			get { return _AllowDataRep; }
			internal set { _AllowDataRep = value; }
		}

		public bool AllowForms
		{
			get { return _AllowForms; }
			internal set { _AllowForms = value; }
		}

		/// <summary>
		/// Fills the fields from license XML without checking the signature. Any exception while
		/// loading or reading sets ErrorCode to XML, which makes ValidateLicense fail at once. The
		/// raw text is stored even on failure.
		/// </summary>
		public void ParseLicense( string strLicense )
		{
			ClearLicenseDetails();
			XmlDocument xmlDocLicense = new XmlDocument();
			// With no resolver, external DTDs and entities referenced in the license text are not
			// fetched.
			xmlDocLicense.XmlResolver = null;
			try
			{
				xmlDocLicense.LoadXml( strLicense );
				XmlElement xeRoot = xmlDocLicense.DocumentElement;
				_strLicensor = GetNodeValue( xeRoot, "/License/LicenseDetails/Licensor" );
				_strLicensee = GetNodeValue( xeRoot, "/License/LicenseDetails/Licensee" );
				string strGranted = GetNodeValue( xeRoot, "/License/LicenseDetails/Granted" );
				_dGranted = ParseLicenseDate( strGranted );
				string strExpiration = GetNodeValue( xeRoot, "/License/LicenseDetails/Expiration" );
				// Only the exact text true counts; any other value or a missing element leaves
				// Demo false.
				_bDemo = GetNodeValue( xeRoot, "/License/LicenseDetails/Demo" ) == "true";
				// A missing or empty Expiration element means a license with no end date.
				if( strExpiration != "" )
				{
					_dExpiration = ParseLicenseDate( strExpiration );
					_bExpires = true;
				}
				else
				{
					_bExpires = false;
				}
				// The single ExecutableName element is the older form. Both it and the list are
				// lower-cased to match the lower-cased name that ValidateLicense compares.
				_strExecutableName = GetNodeValue( xeRoot, "/License/LicenseDetails/ExecutableName" );
				_strExecutableName = _strExecutableName.ToLower();
				XmlNodeList xnlExecutables = xeRoot.SelectNodes( "/License/LicenseDetails/Executables" );
				_ExecutableNames.Clear();
				foreach( XmlNode xnExecutables in xnlExecutables )
				{
					if( xnExecutables.Name == "Executables" )
					{
						foreach( XmlNode xn in xnExecutables.ChildNodes )
						{
							_ExecutableNames.Add( xn.InnerText.ToLower() );
						}
					}
				}
				_strServer = GetNodeValue( xeRoot, "/License/LicenseDetails/Server" );
				// Customer and user limits are read only for server licenses. Each has its own
				// try, so one non-numeric value leaves just that limit at zero.
				if( _strServer != "" )
				{
					string strMaxCustomers = "";
					string strMaxUsers = "";
					string strMaxUsersPerCustomer = "";

					try
					{
						strMaxCustomers = GetNodeValue( xeRoot, "/License/LicenseDetails/MaxCustomers" );
						if( !String.IsNullOrEmpty( strMaxCustomers ) )
							_MaxServerCustomers = Convert.ToInt32( strMaxCustomers );
					}
					catch
					{
					}
					
					try
					{
						strMaxUsers = GetNodeValue( xeRoot, "/License/LicenseDetails/MaxUsers" );
						if( !String.IsNullOrEmpty( strMaxUsers ) )
							_MaxServerUsers = Convert.ToInt32( strMaxUsers );
					}
					catch
					{ 					
					}
					
					try
					{
						strMaxUsersPerCustomer = GetNodeValue( xeRoot, "/License/LicenseDetails/MaxUsersPerCustomer" );
						if( !String.IsNullOrEmpty( strMaxUsersPerCustomer ) )
							_MaxServerUsersPerCustomer = Convert.ToInt32( strMaxUsersPerCustomer );
					}
					catch 
					{ 
					}
				}
				// The server attribute flags are read whether or not a server is set.
				_bIPAddress = GetNodeValue( xeRoot, "/License/LicenseDetails/Server/@IPAddress" ) == "true";
				_bServerRegex = GetNodeValue( xeRoot, "/License/LicenseDetails/Server/@Regex" ) == "true";
				string strSeats = GetNodeValue( xeRoot, "/License/LicenseDetails/Seats" );
				// Seats and grace days accept only plain digit strings, and anything else,
				// including a negative number, becomes zero. A digit run too long for int makes
				// int.Parse throw, which is caught as an XML error.
				if( Regex.Match( strSeats, @"^\d+$" ).Success )
					_nSeats = int.Parse( strSeats );
				else
					_nSeats = 0;
				string strGrace = GetNodeValue( xeRoot, "/License/LicenseDetails/GracePeriod" );
				if( Regex.Match( strGrace, @"^\d+$" ).Success )
					_nGracePeriod = int.Parse( strGrace );
				else
					_nGracePeriod = 0;

				if( GetNodeValue( xeRoot, "/License/LicenseDetails/MEAAllowed" ) == "1" )
					_AllowMEA = true;
				else
					_AllowMEA = false;

				if( GetNodeValue( xeRoot, "/License/LicenseDetails/DataReplicationAllowed" ) == "1" )
					_AllowDataRep = true;
				else
					_AllowDataRep = false;

				// Unlike the other two flags, forms stay allowed unless the element is exactly 0.
				if( GetNodeValue( xeRoot, "/License/LicenseDetails/FormsAllowed" ) == "0" )
					_AllowForms = false;

				_strSignature = GetNodeValue( xeRoot, "/License/Signature" );
			}
			catch( Exception ex )
			{
				_xErrorCode = LicenseFailure.XML;
				_strErrorMessage = String.Format( Globals.rm.GetString( "Err_License_XML" ), ex.Message );
			}
			_strLicense = strLicense;

			// Reparses the stored text through GetApplicationParameter. Values other than 1, 2 or
			// 3 leave Level unchanged.
			string level = GetApplicationParameter( "FeatureLevel" );
			switch( level )
			{
				case "1":
					_Level = LicenseLevel.Professional;
					break;
				case "2":
					_Level = LicenseLevel.Basic;
					break;
				case "3":
					_Level = LicenseLevel.Department;
					break;
			}

		}

		public bool ValidateLicense()
		{
			// An empty server selects the executable check against the running program.
			return ValidateLicense( "", "" );
		}

		public bool ValidateLicense( string strServer )
		{
			return ValidateLicense( strServer, "" );
		}

		/// <summary>
		/// Reparses the stored license text on each call and returns the text of the named
		/// ApplicationParameters child. It returns an empty string when that child is absent or the
		/// XML cannot be loaded. The name is inserted into the XPath as given.
		/// </summary>
		public string GetApplicationParameter( string strParam )
		{
			XmlDocument xmlDocLicense = new XmlDocument();
			xmlDocLicense.XmlResolver = null;
			try
			{
				xmlDocLicense.LoadXml( _strLicense );
				XmlElement xeRoot = xmlDocLicense.DocumentElement;
				return GetNodeValue( xeRoot, "/License/LicenseDetails/ApplicationParameters/" + strParam );
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Runs the checks in a fixed order and stops at the first failure, which sets ErrorCode
		/// and a localized ErrorMessage. A nonempty strServer selects the server check and skips
		/// the executable check entirely.
		/// </summary>
		public bool ValidateLicense( string strServer, string strExename )
		{
			if( _xErrorCode != LicenseFailure.None )
				return false;
			// The hash covers the whole LicenseDetails contents, so a change to any detail field
			// makes the stored signature stop matching.
			if( !ValidateSignature( _strLicense, _strSignature ) )
			{
				_xErrorCode = LicenseFailure.Signature;
				_strErrorMessage = Globals.rm.GetString( "Err_License_Signature" );
				return false;
			}
			if( strServer != "" )
			{
				// For IP-bound licenses the given host name is resolved, and only its first
				// address is compared, as text, with the Server value or pattern.
				if( _bIPAddress )
				{
                    #pragma warning disable 618
                    IPHostEntry xIpEntry;

					try{
						xIpEntry = Dns.GetHostByName( strServer );
					}
					catch
					{
						_xErrorCode = LicenseFailure.IPResolve;
						_strErrorMessage = Globals.rm.GetString( "Err_License_IPResolve" );
						return false;
					}
					if( xIpEntry.AddressList.Length < 1 )
					{
						_xErrorCode = LicenseFailure.IPResolve;
						_strErrorMessage = Globals.rm.GetString( "Err_License_IPResolve" );
						return false;
					}
					if( _bServerRegex )
					{
						if( !Regex.Match( xIpEntry.AddressList[ 0 ].ToString(), _strServer, RegexOptions.IgnoreCase ).Success )
						{
							_xErrorCode = LicenseFailure.Server;
							_strErrorMessage = Globals.rm.GetString( "Err_License_Server" );
							return false;
						}
					}
					else if( xIpEntry.AddressList[ 0 ].ToString() != _strServer )
					{
						_xErrorCode = LicenseFailure.Server;
						_strErrorMessage = Globals.rm.GetString( "Err_License_Server" );
						return false;
					}
                    #pragma warning restore 618
                }
				else if( _strServer != "*" )
				{
					// The pattern is used unanchored, so it succeeds if it matches anywhere in the
					// host name. Plain names compare case-insensitively.
					if( _bServerRegex )
					{
						if( !Regex.Match( strServer, _strServer, RegexOptions.IgnoreCase ).Success )
						{
							_xErrorCode = LicenseFailure.Server;
							_strErrorMessage = Globals.rm.GetString( "Err_License_Server" );
							return false;
						}
					}
					else if( String.Compare( strServer, _strServer, true ) != 0 )
					{
						_xErrorCode = LicenseFailure.Server;
						_strErrorMessage = Globals.rm.GetString( "Err_License_Server" );
						return false;
					}
				}
			}
			else if( (_strExecutableName != "*") && ( !_ExecutableNames.Contains( "*" ) ) )
			{
				// Without a given name, the running program's file name is used, and it is
				// lower-cased before comparison; for example, App.exe becomes app.exe.
				if( strExename == "" )
				{
					strExename = Path.GetFileName( Application.ExecutablePath.ToString() );									
				}
				strExename = strExename.ToLower();
				if( _strExecutableName != strExename )
				{
					if( !_ExecutableNames.Contains( strExename ) )
					{
						_xErrorCode = LicenseFailure.Executable;
						_strErrorMessage = Globals.rm.GetString( "Err_License_Executable" );
						return false;
					}
				}
			}
			// A license that expires today still passes, since the test is strictly before today.
			// Past that, it passes while now is within GracePeriod days after Expiration, and
			// InGracePeriod is set. For example, an expiry 10 days ago passes with a grace of 14
			// and fails with a grace of 7.
			if( _bExpires && _dExpiration < System.DateTime.Today )
			{
				if( _dExpiration.AddDays( _nGracePeriod ) >= DateTime.Now )
				{
					_bInGracePeriod = true;
				}
				else
				{
					_xErrorCode = LicenseFailure.Expiration;
					_strErrorMessage = Globals.rm.GetString( "Err_License_Expired" );
					return false;
				}
			}

			_bValid = true;
			return true;
		}

		/// <summary>
		/// Hashes only the text between the LicenseDetails tags, with line breaks removed and the
		/// secret appended. The Singleline patterns cut everything up to the last opening tag and
		/// everything from the first closing tag on. Text outside the block does not change the
		/// hash, but spaces inside it do.
		/// </summary>
		internal string Sign( string strLicense, bool useMD5 )
		{
			string strFormatted = strLicense;
			strFormatted = Regex.Replace( strFormatted, @".+<LicenseDetails>", "", RegexOptions.Singleline );
			strFormatted = Regex.Replace( strFormatted, @"</LicenseDetails>.+", "", RegexOptions.Singleline );
			strFormatted = Regex.Replace( strFormatted, "\r?\n", "", RegexOptions.Singleline );
			if( useMD5 )
				return MD5( strFormatted + _strSecret );
			else
				return SHA1( strFormatted + _strSecret );
		}

		/// <summary>
		/// Accepts a signature made with either SHA-1 or MD5 over the same stripped text.
		/// BuildLicenseXML produces only SHA-1.
		/// </summary>
		private bool ValidateSignature( string strLicense, string strSignature )
		{
			string strFormatted = Sign( strLicense, false );
			if( strSignature == strFormatted )
				return true;
			else
			{
				strFormatted = Sign( strLicense, true );
				if( strSignature == strFormatted )
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the inner text of the first node the XPath selects, or an empty string when
		/// nothing matches, so callers treat missing and empty elements alike.
		/// </summary>
		private string GetNodeValue( XmlElement xe, string xpath )
		{
			XmlNodeList xn = xe.SelectNodes( xpath );
			if( xn.Count < 1 )
				return "";
			else
				return xn.Item( 0 ).InnerText;
		}

		/// <summary>
		/// Formats the hash as lower-case hex with two digits per byte, giving 32 characters.
		/// </summary>
		private static string MD5( string plaintext )
		{
			// Encoding.Default is platform-dependent, so the hash of non-ASCII details depends on
			// which encoding that is on the running system.
			byte[] plainBytes = Encoding.Default.GetBytes( plaintext );
			
			try
			{
				MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
				Byte[] hashBytes = md5.ComputeHash( plainBytes );
                #pragma warning disable 612
                // crypto md5 is obsolete but will provide the same hash that has been used since 1997. newer methods are breaking
                string md5HashResults = "";

				foreach (byte b in hashBytes) 
				{
					// Bytes below 16 get a leading zero so that each byte stays two characters;
					// for example, 10 becomes 0a.
					if (b<16)
						md5HashResults += "0" + b.ToString("x");
					else
						md5HashResults += b.ToString("x");
				}
                #pragma warning restore 612

                return md5HashResults;
			}
			catch(InvalidOperationException){ return ""; }
			catch
			{
				throw;
			}

		}

		/// <summary>
		/// Uses the same encoding and hex formatting as MD5, giving 40 characters.
		/// </summary>
		private static string SHA1( string plaintext )
		{
			byte[] plainBytes = Encoding.Default.GetBytes( plaintext );
			
			try
			{
				SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
				Byte[] hashBytes = sha1.ComputeHash( plainBytes );
                string sha1HashResults = "";

                foreach (byte b in hashBytes)
				{
					if (b<16)
						sha1HashResults += "0" + b.ToString("x");
					else
						sha1HashResults += b.ToString("x");
				}
				
				return sha1HashResults;
			}
			catch
			{
				throw;
			}
		}

		public bool GetLicenseFromRegistry()
		{
			return GetLicenseFromRegistry( "", "" );
		}

		public bool GetLicenseFromRegistry( string strServer )
		{
			return GetLicenseFromRegistry( strServer, "" );
		}

		/// <summary>
		/// Reads the whole file, then parses and validates it, passing strProduct as the executable
		/// name. A read failure sets only ErrorMessage and leaves ErrorCode unchanged. An empty
		/// file returns false without touching either.
		/// </summary>
		public bool GetLicenseFromFile( string strFile, string strServer, string strProduct )
		{
			string strLicense = "";

			try
			{
                TextReader tr = File.OpenText(strFile);
				strLicense = tr.ReadToEnd();
				tr.Close();
			}
			catch
			{
				_strErrorMessage = String.Format( Globals.rm.GetString( "Err_NoLicenseFound" ), Globals.rm.GetString( "product" ), strProduct );
				return false;
			}

			bool blnSuccess = false;
			if( strLicense != "" )
			{
				ParseLicense( strLicense );
				blnSuccess = ValidateLicense( strServer, strProduct );
			}
			return blnSuccess;
		}

		/// <summary>
		/// Tries every file in the folder and keeps the valid one with the latest expiration,
		/// preferring a later file that never expires. Each attempt overwrites the fields, so the
		/// chosen file is loaded again unless it was the last one tried. For example, with files
		/// valid for three and six months and an invalid third file, the second file wins and is
		/// reparsed at the end.
		/// </summary>
		public bool GetLicenseFromPath( string strPath, string strServer, string strProduct )
		{
			if( Directory.Exists( strPath ) )
			{
				string strFoundPath = "";
				string strDefault = "";
				DateTime dtExpiration = DateTime.MinValue;

				foreach( string strFilePath in Directory.GetFiles( strPath ) )
				{
					strDefault = strFilePath;
					// Clearing the code before each file means a file that cannot be read leaves
					// ErrorCode at None, not at the previous file's failure.
					_xErrorCode = LicenseFailure.None;
					if( GetLicenseFromFile( strFilePath, strServer, strProduct ) )
					{
						if( !Expires )
						{
							strFoundPath = strFilePath;
							dtExpiration = DateTime.MaxValue;
						}
						else if( Expiration > dtExpiration )
						{
							strFoundPath = strFilePath;
							dtExpiration = Expiration;
						}
					}
				}

				if( !String.IsNullOrEmpty( strFoundPath ) )
				{
					// Reloads only if a different file was parsed last; paths compare
					// case-insensitively.
					if( String.Compare( strDefault, strFoundPath, StringComparison.OrdinalIgnoreCase ) != 0 )
						GetLicenseFromFile( strFoundPath, strServer, strProduct );

					return true;
				}

				// No file was valid. A folder that does not exist returns false without setting
				// any message.
				_strErrorMessage = String.Format( Globals.rm.GetString( "Err_NoLicenseFound" ), Globals.rm.GetString( "product" ), strProduct );
			}

			return false;
		}

		/// <summary>
		/// Validates the license in the registry value named after the server, or else after the
		/// executable. If that fails, it falls back to the key's default value. With neither
		/// argument given, the running program's file name is used as the value name.
		/// </summary>
		public bool GetLicenseFromRegistry( string strServer, string strProduct )
		{
			if( strServer == "" && strProduct == "" )
				strProduct = Path.GetFileName( Application.ExecutablePath.ToString() );

			// Opened read-only. A missing key returns false without setting an error.
			RegistryKey myKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( _strBaseRegistryKey, false );
			if( myKey == null )
				return false;
			bool blnSuccess = false;
			string license = "";
			if( strServer != "" )
			{
				license = (string)( myKey.GetValue( strServer, "" ) );
				if( license == "" )
				{
					_xErrorCode = LicenseFailure.NoLicenseFound;
					_strErrorMessage = String.Format( Globals.rm.GetString( "Err_NoLicenseFound" ), Globals.rm.GetString( "server" ), strServer );
					return false;
				}
				// if server was supplied but no license for supplied server is here this won't fall down to check for executable
			}
			else
				license = (string)( myKey.GetValue( strProduct, "" ) );
			if( license != "" )
			{
				ParseLicense( license );
				blnSuccess = ValidateLicense( strServer, strProduct );
			}
			if( blnSuccess )
				return true;
			else
			{
				// The default value is tried after any failure, including a named license that was
				// found but invalid, and its result replaces the first one's.
				license = (string)( myKey.GetValue( "", "" ) );
				if( license == "" )
				{
					_xErrorCode = LicenseFailure.NoLicenseFound;
					_strErrorMessage = String.Format( Globals.rm.GetString( "Err_NoLicenseFound" ), Globals.rm.GetString( "product" ), strProduct );
					return false;
				}
				if( license != "" )
				{
					ParseLicense( license );
					blnSuccess = ValidateLicense( strServer, strProduct );
				}
			}
			return blnSuccess;
		}
	};
}
