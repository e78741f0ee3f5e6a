/*
 * Holds one shared resource manager that loads this assembly's localized string table.
 */
using System.Resources;
using System.Reflection;

namespace TalroVel.MiForms
{
	internal class Globals
	{
        internal static ResourceManager rm = new ResourceManager("LicenseInstaller.StringTable", Assembly.GetExecutingAssembly());
    }
}
