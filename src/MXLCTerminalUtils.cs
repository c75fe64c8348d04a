/*
 * Holds the managed form of the terminal cache: one DeviceInfo per device with its public and
 * advanced terminals, each Terminal carrying both its bare name and a path-style full name.
 * Extension methods query a cache sequence, and MXLCRefnumInformation gathers the string keys
 * shared with the refnum control code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.MXLC
{
    class Terminal
    {
        public string fqName;
        public string uqName;

        public Terminal(string device, string term)
        {
            // Example: device Dev1 and terminal PFI0 give fqName /Dev1/PFI0 and uqName PFI0.
            fqName = "/" + device + "/" + term;
            uqName = term;
        }
    }

    class DeviceInfo :  IComparable<DeviceInfo>
    {
        public string deviceName;
        public bool supportsOnBoardClock;

        public List<Terminal> publicTerminals;
        public List<Terminal> advancedTerminals;

        public DeviceInfo(string name, bool supportsClock, IEnumerable<string> publicTerminalNames, IEnumerable<string> advancedTerminalNames)
        {
            deviceName = name;
            supportsOnBoardClock = supportsClock;
            // Both lists are copied into Terminal objects at construction, so later changes to the
            // input sequences have no effect.
            publicTerminals = new List<Terminal>(publicTerminalNames.Select(term => new Terminal(deviceName, term)));
            advancedTerminals = new List<Terminal>(advancedTerminalNames.Select(term => new Terminal(deviceName, term)));
        }

        public int CompareTo(DeviceInfo other)
        {
            // Ordering, and identity inside a SortedSet, depend only on deviceName, using the
            // culture-sensitive string comparison.
            return deviceName.CompareTo(other.deviceName);
        }
    }

    internal static class TerminalCacheExtensions
    {
        public static bool SupportsOnBoardClock(this IEnumerable<DeviceInfo> terminalCache)
        {
            // False for an empty cache.
            return terminalCache.Any(device => device.supportsOnBoardClock);
        }

        /// <summary>
        /// Lazy: nothing runs until the result is enumerated, and each enumeration walks the cache
        /// again and calls selector afresh.
        /// </summary>
        public static IEnumerable<T> FilterSelect<T>(this IEnumerable<DeviceInfo> terminalCache, Func<string, Terminal, T> selector, bool showAdvancedTerminals, bool filterByDevice, string filterDeviceName)
        {
            foreach (var device in terminalCache)
            {
                // A device passes when filtering is off, when no device name is given, or when its
                // name matches exactly with a case-sensitive ordinal comparison.
                if (!filterByDevice || string.IsNullOrEmpty(filterDeviceName) || device.deviceName.Equals(filterDeviceName))
                {
                    foreach (var publicTerminal in device.publicTerminals)
                    {
                        yield return selector(device.deviceName, publicTerminal);
                    }

                    // A device's advanced terminals follow its public terminals, and only when
                    // requested.
                    if (showAdvancedTerminals)
                    {
                        foreach (var advancedTerminal in device.advancedTerminals)
                        {
                            yield return selector(device.deviceName, advancedTerminal);
                        }
                    }
                }
            }
        }
    }

    internal static class MXLCRefnumInformation
    {
        internal const string Namespace = "MXLC";
        internal const string QualifiedNameIdentifier = "MXLC.udr";
        internal const string TerminalClassName = "Terminal";
        internal const string OnBoardClock = "OnboardClock";
        internal const string AllowFilterByDeviceKey = "mxlcAllowFilterByDevice";
        internal const string FilterByDeviceKey = "mxlcFilterByDevice";
        internal const string ShowAdvancedKey = "mxlcShowAdvanced";

        internal static readonly IEnumerable<string> GNamespaceIdentifiers = new List<string>() { "NI", Namespace };
    }
}
