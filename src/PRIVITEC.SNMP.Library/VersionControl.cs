/*
 * Returns only the Build component (the third number) of the executing assembly's version, not the
 * full version string.
 */
using System;
using System.Reflection;

namespace PRIVITEC.SNMP.Library
{
    public class VersionControl
    {
        public static string GetCurrentVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.Build.ToString();
        }
    }
}
