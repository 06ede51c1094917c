/*
 * Reads local configuration values by reflection from a helper library that sits in the program's
 * own folder, and does so only when both that library and its XML file are present. The first call
 * probes the folder and records the outcome in a three-state flag. Unset means not probed yet,
 * false makes later calls return at once, and true keeps the library path. Attribute lookups are
 * answered from a cache keyed by the calling instance's assembly name and the attribute name, so
 * instances from one assembly share each value. Exceptions are swallowed: a lookup then yields
 * null and instance setup does nothing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Concurrent;
using System.Threading;

namespace NorbeNix.Xml.ConfigLocal
{
    internal static class ConfigLocalXmlHelper
    {
        /// <summary>
        /// Null until the first probe; after it, true only if both files were found.
        /// </summary>
        static bool? _issystemactive;
        /// <summary>
        /// Becomes true when the library's setup method returns false; from then on, instance setup
        /// is skipped.
        /// </summary>
        static bool? _nosetinstanceexist;
        static string _dllpath;
        static Assembly _assembly;
        static ConcurrentDictionary<string, string> _cache;
        internal static string _GetLocalConfigAttribute(object Instance, string AttributeName)
        {
            string ReturnValue = null;
            try
            {
                // Only the first call probes. After that, a disabled system returns null at once
                // and an active one reuses the stored path.
                if (!_issystemactive.HasValue)
                    _dllpath = _GetPathLocalConfigAttribute();
                else
                    if (!_issystemactive.Value)
                        return ReturnValue;

                if (_dllpath != null)
                {
                    // A cached null counts as a hit, so a missing value is asked of the library
                    // only once per key.
                    if (_GetCache(Instance, AttributeName, out ReturnValue))
                        return ReturnValue;
                    if (_assembly == null)
                        _assembly = Assembly.LoadFrom(_dllpath);
                    // An exception from loading, a missing type or the call itself leaves
                    // ReturnValue null through the empty catch.
                    ReturnValue = (string)_assembly.GetType("NorbeNix.ConfigLocalHelper").InvokeMember("GetLocalConfigAttribute", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { Instance, AttributeName });
                    _SetCache(Instance, AttributeName, ReturnValue);
                }
            }
            catch
            {
            }
            return ReturnValue;
        }

        internal static void _SetInstanceFromLocalConfigAttribute(object Instance)
        {
            try
            {
                if (!_issystemactive.HasValue)
                    _dllpath = _GetPathLocalConfigAttribute();
                else
                    if (!_issystemactive.Value)
                        return;

                if (_nosetinstanceexist.HasValue && _nosetinstanceexist.Value) return;

                if (_dllpath != null)
                {
                    if (_assembly == null)
                        _assembly = Assembly.LoadFrom(_dllpath);

                    // The library reports whether it set the instance; a false result makes the
                    // early return above take effect on every later call.
                    _nosetinstanceexist = !(bool)_assembly.GetType("NorbeNix.ConfigLocalHelper").InvokeMember("SetLocalConfigAttribute", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { Instance });
                }
            }
            catch
            {
            }
        }

        static string _GetPathLocalConfigAttribute()
        {
            try
            {
                UriBuilder UriCodeBase = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string PathAsm = Path.GetDirectoryName(Uri.UnescapeDataString(UriCodeBase.Path));
                // Both the XML file and the helper library must sit in the program's own folder;
                // either one missing disables local configuration. The state is set only once the
                // probe is over, and the path before the system is marked active, so a thread
                // calling meanwhile never finds the system off or without its path.
                if (!File.Exists(PathAsm + @"\RDBConfigLocal.xml") || !File.Exists(PathAsm + @"\RDBConfigLocalManager.dll"))
                {
                    _issystemactive = false;
                    return null;
                }
                _dllpath = PathAsm + @"\RDBConfigLocalManager.dll";
                _issystemactive = true;
                return _dllpath;
            }
            catch { _issystemactive = false; } return null;
        }

        static bool _GetCache(object Instance, string AttributeName, out string Ret)
        {
            Ret = null;
            try
            {
                if (_cache == null)
                    return false;
                // Key example: attribute Timeout, asked by an instance of a type from assembly
                // Sales, gives the key Sales:Timeout.
                if (_cache.ContainsKey(Instance.GetType().Assembly.GetName().Name + ":" + AttributeName))
                {
                    Ret = _cache[Instance.GetType().Assembly.GetName().Name + ":" + AttributeName];
                    return true;
                }
            }
            catch { }
            return false;
        }

        static void _SetCache(object Instance, string AttributeName, string Ret)
        {
            try
            {
                if (_cache == null)
                    _cache = new ConcurrentDictionary<string, string>();
                int nTry = 0;
                // Tries at most ten times, 1 ms apart, and stops as soon as the key exists; an
                // entry already present keeps its value and is not replaced by Ret.
                while (nTry < 10 && !_cache.ContainsKey(Instance.GetType().Assembly.GetName().Name + ":" + AttributeName))
                {
                    if (_cache.TryAdd(Instance.GetType().Assembly.GetName().Name + ":" + AttributeName, Ret))
                        break;
                    Thread.Sleep(1);
                    nTry++;
                }
            }
            catch { }
        }
    }
}
