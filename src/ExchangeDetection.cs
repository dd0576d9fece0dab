/*
 * Reads Windows registry setup keys to decide which Exchange Server release is installed and to
 * build a dotted version string for it. GetExchangeServerVersion tries the release probes from
 * newest to oldest and stops at the first that succeeds. The 2013, 2016 and 2019 probes share one
 * v15 key and differ only by the expected product minor number (0, 1, 2), while 2007 and 2010
 * accept whatever numbers their own keys hold. Each probe swallows registry exceptions and returns
 * false, so an absent key just moves the search on; when every probe fails the result is Unknown
 * and a console message is written.
 */
using System;
using Microsoft.Win32;

namespace ObvoVik.Exchange.TransportAgentManager
{
    /// <summary>
    /// Declaration order matters: UninstallRouting/UninstallSmtp/Uninstall and
    /// EjecutarComandosExchange compare versions with &gt;=, so new members must stay in release order.
    /// </summary>
    internal enum ExchangeVersion
    {
        /// <summary>
        /// Zero value and lowest in order, so any &gt;= comparison against a real release is false
        /// for it.
        /// </summary>
        Unknown,
        v2003,
        v2007,
        v2010,
        v2013,
        v2016,
        v2019
    }

    internal static class ExchangeDetection
    {
        // Registry keys
        private const string Hklm = @"HKEY_LOCAL_MACHINE\"; // "HKLM"
        /// <summary>
        /// Goes through the 32-bit registry view on 64-bit Windows; only the 2003 probe reads under
        /// this path.
        /// </summary>
        private const string KeyExchange32 = Hklm + @"SOFTWARE\Wow6432Node\Microsoft\Exchange\";
        private const string KeyExchangeSetup2003 = KeyExchange32 + @"Setup";
        private const string ValueExchangeServerAdminVersion = @"ExchangeServerAdmin Version";
        private const string ValueCurrentBuild = @"CurrentBuild";
        private const string KeyMicrosoft = Hklm + @"SOFTWARE\Microsoft\";
        private const string KeyExchangeServer = KeyMicrosoft + @"ExchangeServer\";
        private const string KeyExchangeSetup2007 = KeyMicrosoft + @"Exchange\v8.0\Setup"; // \Microsoft\Exchange\v8.0
        private const string KeyExchangeServerSetup2010 = KeyExchangeServer + @"v14\Setup"; // \Microsoft\ExchangeServer\v14
        private const string KeyExchangeServerSetup2013To2019 = KeyExchangeServer + @"v15\Setup"; // \Microsoft\ExchangeServer\v15

        // Registry values (in exchange 2010, 2013, 2016, 2019) major and minor versions
        private const string ValueVersionMajor = @"MsiProductMajor";
        private const string ValueVersionMinor = @"MsiProductMinor";
        private const string ValueBuildMajor = @"MsiBuildMajor";
        private const string ValueBuildMinor = @"MsiBuildMinor";

        /// <summary>
        /// Returns true only when the admin version value equals 65. The string is then "6.5",
        /// extended with build parts only if CurrentBuild is present.
        /// </summary>
        private static bool IsVersion2003(out string versionNumber)
        {
            versionNumber = null;
            var isVersion = false;

            try
            {
                // When the key itself is absent, GetValue returns null and the unboxing cast
                // throws, which the catch below turns into a false result; a missing value yields
                // the -1 default instead.
                var adminVersion = (int)Registry.GetValue(KeyExchangeSetup2003, ValueExchangeServerAdminVersion, -1);
                if (adminVersion == 65)
                {
                    isVersion = true;
                    versionNumber = @"6.5";

                    var build = (int)Registry.GetValue(KeyExchangeSetup2003, ValueCurrentBuild, -1);
                    if (build != -1)
                    {
                        var buildLow = build & 0xFFFF;
                        var buildHigh = build >> 16;

                        versionNumber = @"6.5." + buildLow + @"." + buildHigh;
                    }
                }
            }
            catch (Exception)
            {
                // If not found, this key is normal
            }

            return isVersion;
        }

        /// <summary>
        /// Get Version and Build numbers from registry key
        /// </summary>
        /// <param name="key">Registry path with Version and Build numbers</param>
        /// <param name="verMajor">If not -1, specifies de major version. If -1, means do not check version.</param>
        /// <param name="verMinor">If not -1, specifies de minor version. If -1, means do not check version.</param>
        private static bool GetVersion(string key, out string versionNumber, sbyte verMajor = -1, sbyte verMinor = -1)
        {
            versionNumber = null;
            var isVersion = false;

            try
            {
                // The four values are read in a chain, and each read happens only if the previous
                // one exists. Major and minor must also equal the requested numbers unless those
                // are -1. Any missing or mismatched value leaves versionNumber null and returns
                // false.
                var major = (int)Registry.GetValue(key, ValueVersionMajor, -1);
                if (major != -1)
                {
                    if (verMajor == -1 || verMajor == major)
                    {
                        var minor = (int)Registry.GetValue(key, ValueVersionMinor, -1);
                        if (minor != -1)
                        {
                            if (verMinor == -1 || verMinor == minor)
                            {
                                var buildMajor = (int)Registry.GetValue(key, ValueBuildMajor, -1);
                                if (buildMajor != -1)
                                {
                                    var buildMinor = (int)Registry.GetValue(key, ValueBuildMinor, -1);
                                    if (buildMinor != -1)
                                    {
                                        // For example, 15, 1, 2507 and 6 produce "15.1.2507.6".
                                        versionNumber = major + @"." + minor + @"." + buildMajor + @"." + buildMinor;
                                        isVersion = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // If not found, this key is normal
            }

            return isVersion;
        }

        private static bool IsVersion2007(out string versionNumber)
        {
            return GetVersion(KeyExchangeSetup2007, out versionNumber);
        }

        private static bool IsVersion2010(out string versionNumber)
        {
            return GetVersion(KeyExchangeServerSetup2010, out versionNumber);
        }

        private static bool IsVersion2013(out string versionNumber)
        {
            // The shared v15 key is told apart only by the minor number: 0 here, 1 for 2016 and 2
            // for 2019.
            return GetVersion(KeyExchangeServerSetup2013To2019, out versionNumber, 15, 0);
        }

        private static bool IsVersion2016(out string versionNumber)
        {
            return GetVersion(KeyExchangeServerSetup2013To2019, out versionNumber, 15, 1);
        }

        private static bool IsVersion2019(out string versionNumber)
        {
            return GetVersion(KeyExchangeServerSetup2013To2019, out versionNumber, 15, 2);
        }

        /// <summary>
        /// Get Exchange version installed
        /// </summary>
        public static ExchangeVersion GetExchangeServerVersion(out string versionNumber)
        {
            var exchangeVersion = ExchangeVersion.Unknown;

            // Newest first, so if several setup keys exist the newest matching release wins. Every
            // failed probe rewrites versionNumber, so when nothing matches it ends as the 2003
            // probe leaves it, which is null.
            if (IsVersion2019(out versionNumber))
            {
                exchangeVersion = ExchangeVersion.v2019;
            }
            else if (IsVersion2016(out versionNumber))
            {
                exchangeVersion = ExchangeVersion.v2016;
            }
            else if (IsVersion2013(out versionNumber))
            {
                exchangeVersion = ExchangeVersion.v2013;
            }
            else if (IsVersion2010(out versionNumber))
            {
                exchangeVersion = ExchangeVersion.v2010;
            }
            else if (IsVersion2007(out versionNumber))
            {
                exchangeVersion = ExchangeVersion.v2007;
            }
            else if (IsVersion2003(out versionNumber))
            {
                exchangeVersion = ExchangeVersion.v2003;
            }
            else
            {
                TraceLog.WriteInConsole(">> Error: MS Exchange version unknown");
            }

            return exchangeVersion;
        }
    }
}
