/*
 * Keeps a process-wide table of named values ("bits") that a remote service supplies as a JSON
 * object. The table is cached between runs in a registry entry and can be overridden from the
 * command line. The static constructor seeds the table from the cache and then applies "bit:"
 * overrides. Update posts the client's info to the service; on success it rewrites the cache, sets
 * or creates each returned bit, unsets the others unless they are overridden, and reapplies the
 * overrides. Get never replaces the instance for a name, so holders see later values through the
 * same object and its Changed event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
 using System.Linq;
using System.Threading.Tasks;
using Base;

namespace Eldelin
{
    public static class Bits
    {
        /// <summary>
        /// The update currently running, shared by concurrent Update callers. Each exit path of
        /// _Update sets it back to null, so the next Update starts a fresh request.
        /// </summary>
        private static Task _inprogress_update_task;

        private static readonly object _lock = new object();

        /// <summary>
        /// One Bit per name, created on first sight and never removed. References handed out by Get
        /// therefore stay live across updates.
        /// </summary>
        private static readonly Dictionary<string, Bit> _bits = new Dictionary<string, Bit>();

        /// <summary>
        /// Prefixes are joined with commas into the last path segment of the query URL. As a set,
        /// adding the same prefix twice has no effect.
        /// </summary>
        private static readonly HashSet<string> _requestprefixes = new HashSet<string>();

        /// <summary>
        /// Key/value info sent as the JSON body of each query. _Update fills in missing default
        /// keys before sending.
        /// </summary>
        private static readonly JDictionary _myinfo = new JDictionary();

        /// <summary>
        /// Names set from "bit:" command-line arguments. _Update does not unset these when the
        /// service leaves them out.
        /// </summary>
        private static readonly HashSet<string> _commandline_keys = new HashSet<string>();

        /// <summary>
        /// True when a "bitstrace" command-line argument is present; it turns on extra trace output
        /// for overrides and received values.
        /// </summary>
        private static bool __trace;

        static Bits()
        {
            __trace = EldelinCommandLine.Get("bitstrace") != null;
            
            // The cached entry holds the last successful response as one-line JSON, written by
            // _Update.
            var reg = EldelinRegistry.Get("Core", "bits");
            if (reg.Exists)
            {
                // A cache entry that fails to decode, or is not a JSON object, is ignored by the
                // empty catch. Entries read before a failure stay in the table.
                try
                {
                    foreach (var kvp in (JDictionary) JSON.JsonDecode(reg.String))
                    {
                        var key = kvp.Key;
                        var val = kvp.Value;
                        Bit bit;
                        if (_bits.TryGetValue(key, out bit))
                        {
                            bit.Set(val);
                        }
                        else
                        {
                            bit = new Bit(key, val);
                            _bits[key] = bit;
                        }
                    }
                }
                catch { }
            }
            
            // Overrides are applied after the cache, so a command-line value wins over a cached
            // one for the same name.
            _InjectCommandLineOverrides();
        }

        /// <summary>
        /// For each argument named "bit:NAME", the text after the four-character prefix becomes the
        /// bit name and the argument value is JSON-decoded. So "bit:foo" sets bit "foo" to whatever
        /// the decoder yields. This also runs after every successful update, which is why the names
        /// are collected for _Update to leave alone.
        /// </summary>
        private static void _InjectCommandLineOverrides()
        {
            foreach (var kvp in EldelinCommandLine.CommandLine)
            {
                if(kvp.Key.StartsWith("bit:"))
                {
                    var key = kvp.Key.Substring(4);
                    
                    var val = JSON.JsonDecode(kvp.Value);
                    
                    if(__trace) Console.WriteLine("BIT {0} {1}/{2}", key, kvp.Value.GetType(), kvp.Value);
                    if (__trace) Console.WriteLine("BIT {0} {1}/{2}, before JsonDecode: {3}/{4}", key, val?.GetType(), val, kvp.Value.GetType(), kvp.Value);
                    
                    Bit bit;
                    if (_bits.TryGetValue(key, out bit))
                    {
                        bit.Set(val);
                    }
                    else
                    {
                        bit = new Bit(key, val);
                        _bits[key] = bit;
                    }

                    _commandline_keys.Add(key);
                }
            }
        }

        /// <summary>
        /// The set is read only when _Update builds a request, so a prefix added during a request
        /// takes effect on the next one.
        /// </summary>
        public static void AddRequestPrefix(string s)
        {
            lock (_lock)
            {
                _requestprefixes.Add(s);
            }
        }

        public static bool RemoveRequestPrefix(string s)
        {
            lock (_lock)
            {
                return _requestprefixes.Remove(s);
            }
        }

        /// <summary>
        /// A null value removes the key. If it is one of the default keys filled by _Update, the
        /// default is put back on the next update.
        /// </summary>
        public static void SetMyInfo(string key, object val)
        {
            lock (_lock)
            {
                if (val == null)
                {
                    _myinfo.Remove(key);
                }
                else
                {
                    _myinfo[key] = val;
                }
            }
        }

        /// <summary>
        /// The registry entry exists once any update has succeeded, in this run or an earlier one.
        /// This therefore queries the service only when no cached response is present.
        /// </summary>
        public static async Task UpdateIfUncached()
        {
            var reg = EldelinRegistry.Get("Core", "bits");
            if (!reg.Exists)
            {
                await Update();
            }
        }

        /// <summary>
        /// Concurrent callers all await the same running _Update task instead of sending duplicate
        /// requests. HTTP and response errors are caught and logged inside _Update.
        /// </summary>
        public static async Task Update()
        {
            Task task;

            // _Update runs synchronously until its first real await, while this lock is held. Its
            // own lock blocks do not deadlock because Monitor locks are reentrant on the same
            // thread.
            lock (_lock)
            {
                task = _inprogress_update_task ?? (_inprogress_update_task = _Update());
                // An update that ended before it was stored (all of it done at once) is not kept.
                if (task.IsCompleted)
                    _inprogress_update_task = null;
            }

            await task;
        }

        /// <summary>
        /// Returns a copy of _myinfo without the auth-token entry, for trace output only. Callers
        /// hold _lock.
        /// </summary>
        private static JDictionary _MyInfoForLog()
        {
            var copy = new JDictionary();
            foreach (var kvp in _myinfo)
            {
                if (!"zalsabex_auth_token".Equals(kvp.Key))
                    copy[kvp.Key] = kvp.Value;
            }
            return copy;
        }

        /// <summary>
        /// Builds the request under the lock, posts it outside the lock, then applies the response
        /// under the lock.
        /// </summary>
        private static async Task _Update()
        {
            var sw = new Stopwatch();
            sw.Start();

            var p = new EasyHttp.Params();

            // Defaults are filled only for missing keys, so values set earlier through SetMyInfo
            // take precedence.
            lock (_lock)
            {
                // Fill in defaults
                if (!_myinfo.ContainsKey("os"))
                {
                    _myinfo["os"] = Base.Utils.OSVersion;
                }
                if (!_myinfo.ContainsKey("platform"))
                {
                    _myinfo["platform"] = Base.Utils.Platform;
                }
                if (!_myinfo.ContainsKey("machineversion"))
                {
                    _myinfo["machineversion"] = Debug.Version.MachineValue;
                }
                if (!_myinfo.ContainsKey("branch"))
                {
                    _myinfo["branch"] = Debug.Version.Branch;
                }
                if (!_myinfo.ContainsKey("appmodifier"))
                {
                    _myinfo["appmodifier"] = Base.Utils.AppNameModifier;
                }
                if (!_myinfo.ContainsKey("appname"))
                {
                    _myinfo["appname"] = Base.Utils.AppName;
                }

                if (__trace)
                    Debug.WriteTrace("[bits] querying bits with {0}",
                            _MyInfoForLog());

                // With prefixes "a" and "b" the last path segment is "a,b"; with none it is empty.
                // The set's enumeration order decides the order within the segment.
                p.Url = "https://bits.vendor.example/1/q/" + (_requestprefixes.ToArray().Join(","));
                p.Content = EasyHttp.ContentFromJSON(_myinfo);
                // The token goes in the JSON body and, when it is a string, also as a query
                // parameter.
                if (_myinfo.TryGetValue("zalsabex_auth_token", out object token) && token is string)
                {
                    p.UrlQueryString = new Dictionary<string, string>
                    {
                        {"zalsabex_auth_token", (string)token}
                    };
                }
            }

            try
            {
                lock (_lock) Log.WriteTrace("[bits] myinfo: {0}", _MyInfoForLog().ToOneLine());
                using (var res = await EasyHttp.PostAsync(p))
                {
                    // On a non-200 reply the table and the cache are left as they were. An empty
                    // body is logged as "<<NULL>>".
                    if (res.StatusCode != 200)
                    {
                        var message = await res.GetStringAsync();
                        if (string.IsNullOrEmpty(message))
                            message = "<<NULL>>";
                        Debug.WriteWarning("[bits] http request failed updating bits, status code: {0}, message: {1}", res.StatusCode, message);
                        lock (_lock)
                        {
                            _inprogress_update_task = null;
                        }
                        return;
                    }

                    var bits = await res.GetJDictionaryAsync();
                    lock (_lock)
                    {
                        // Writing the cache first means UpdateIfUncached and the next process
                        // start both see this response.
                        EldelinRegistry.Get("Core", "bits").String = bits.ToOneLine();
                        // Existing bits are updated in place through Set, which fires Changed only
                        // on a real change. New names get a Bit that is already set.
                        foreach (var kvp in bits)
                        {
                            Bit bit;
                            if (_bits.TryGetValue(kvp.Key, out bit))
                            {
                                bit.Set(kvp.Value);
                            }
                            else
                            {
                                bit = new Bit(kvp.Key, kvp.Value);
                                _bits[kvp.Key] = bit;
                            }
                        }

                        // Keys are copied to an array because a Changed handler run at once by
                        // Unset may add bits through Get.
                        foreach (var key in _bits.Keys.ToArray())
                        {
                            if (!bits.ContainsKey(key))
                            {
                                // unless overridden
                                if (!_commandline_keys.Contains(key))
                                {
                                    // unset bits that were not returned; the instance stays,
                                    // so holders and handlers see a later update set it again.
                                    _bits[key].Unset();
                                }
                            }
                        }

                        // Reapplying overrides after the server values lets the command line win.
                        // If the service also returned an overridden name with a different value,
                        // Changed fires for the server value and then again for the override.
                        _InjectCommandLineOverrides();

                        Debug.WriteTrace("[bits] updated bits, in {0}ms", sw.ElapsedMilliseconds );

                        if( __trace )
                            Debug.WriteTrace("[bits] received bits {0}", bits);
                        // Cleared inside the lock, so an Update call arriving after this point
                        // starts a new request.
                        _inprogress_update_task = null;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the request or from handling the response ends here, and the
                // bits keep their previous values.
                Debug.WriteError("[bits] failed updating bits: {0}", e);
                lock (_lock)
                {
                    _inprogress_update_task = null;
                }
            }
        }

        /// <summary>
        /// An unknown name gets an unset placeholder, so callers can subscribe to Changed before
        /// the service ever sends the value. Later updates set this same instance.
        /// </summary>
        public static Bit Get(string bitname)
        {
            lock (_lock)
            {
                Bit bit;
                if (_bits.TryGetValue(bitname, out bit))
                {
                    return bit;
                }

                _bits[bitname] = bit = new Bit(bitname);
                return bit;
            }
        }
    }

    /// <summary>
    /// One named value with a separate set flag, so "absent" and "present but null" are different
    /// states. Typed getters return the default only when the bit is absent and throw when the
    /// value has the wrong type.
    /// </summary>
    public class Bit
    {
        private readonly string _name;
        /// <summary>
        /// False until a value arrives, including a null value. Unset clears it again.
        /// </summary>
        private bool _isset;
        private object _value;

        public override string ToString()
        {
            return string.Format("Bit[name={0}, value={1}]", _name, _value);
        }

        internal Bit(string name)
        {
            _name = name;
        }

        internal Bit(string name, object value)
        {
            _name = name;
            _value = value;
            _isset = true;
        }

        internal void OnChanged()
        {
            ChangedEvent.Invoke(handler => handler(this));
        }

        /// <summary>
        /// Raises Changed only when the value differs, judged by the same runtime type plus equal
        /// ToString. Setting int 5 over int 5 returns early. Setting double 5.0 over int 5 stores
        /// it and fires, because the types differ.
        /// </summary>
        internal void Set(object o)
        {
            // Null over a set null is no change. Null over an unset bit falls through and marks it
            // set with a null value.
            if (o == null && _value == null && _isset)
                return;
            // The two empty branches skip the type comparison, which needs both values to be
            // non-null; either case counts as a change.
            if (o != null && _value == null)
            {
            }
            else if (o == null)
            {
            }
            else
            {
                if (o.GetType() == _value.GetType())
                {
                    if (o.ToString() == _value.ToString())
                        return;
                }                    
            }
            
            _value = o;
            _isset = true;
            OnChanged();
        }

        /// <summary>
        /// Only a set bit fires Changed, so unsetting an absent name raises no event.
        /// </summary>
        internal void Unset()
        {
            if (!_isset)
            {
                return;
            }
            _value = null;
            _isset = false;
            OnChanged();
        }

        public string Name => _name;

        public bool IsSet => _isset;

        /// <summary>
        /// A set bit with a null value returns null, not the default.
        /// </summary>
        public object GetObject(object default_value)
        {
            if (!_isset) 
                return default_value;
            return _value;
        }

        /// <summary>
        /// Throws when the bit is set but its value is null or not a bool.
        /// </summary>
        public bool GetBool(bool default_value)
        {
            if (!_isset)
                return default_value;
            if (_value != null && _value is bool)
                return (bool) _value;
            throw new Exception(string.Format("bit {0} is not a bool", _name));
        }

        /// <summary>
        /// The default covers only the unset case. A set value of a non-numeric type, or null,
        /// throws from TryGetInt32.
        /// </summary>
        public int GetInt(int default_value)
        {
            int value;
            if (!TryGetInt32(out value))
            {
                value = default_value;
            }
            return value;
        }

        /// <summary>
        /// The default is used only when the bit is unset. Int and float values are widened through
        /// TryGetDouble, and other types throw.
        /// </summary>
        public double GetDouble(double default_value)
        {
            double value;
            if (!TryGetDouble(out value))
            {
                value = default_value;
            }
            return value;
        }

        /// <summary>
        /// A set null returns null rather than the default, and any non-string value throws.
        /// GetJList and GetJDictionary follow the same pattern.
        /// </summary>
        public string GetString(string default_value)
        {
            if (!_isset)
                return default_value;
            if (_value == null)
                return null;
            if (_value is string)
                return (string) _value;
            throw new Exception(string.Format("bit {0} is not a string", _name));
        }

        public JList GetJList(JList default_value)
        {
            if (!_isset)
                return default_value;
            if (_value == null)
                return null;
            if (_value is JList)
                return (JList) _value;
            throw new Exception(string.Format("bit {0} is not a JList", _name));
        }

        public JDictionary GetJDictionary(JDictionary default_value)
        {
            if (!_isset)
                return default_value;
            if (_value == null)
                return null;
            if (_value is JDictionary)
                return (JDictionary) _value;
            throw new Exception(string.Format("bit {0} is not a JDictionary", _name));
        }

        /// <summary>
        /// Returns false only when the bit is unset; a set null gives true with a null value.
        /// </summary>
        public bool TryGetObject(out object value)
        {
            value = null;
            if (!_isset)
                return false;
            value = _value;
            return true;
        }

        /// <summary>
        /// A set null throws here, because a bool cannot carry null.
        /// </summary>
        public bool TryGetBool(out bool value)
        {
            value = false;
            if (!_isset)
                return false;
            if (_value != null && _value is bool)
            {
                value = (bool)_value;
                return true;
            }
            throw new Exception(string.Format("bit {0} is not an int", _name));
        }

        /// <summary>
        /// Accepts int, double and float. The floating cases cast with truncation toward zero, so
        /// 3.9 gives 3 and -2.7 gives -2. A null or any other type throws; false means only that
        /// the bit is unset.
        /// </summary>
        public bool TryGetInt32(out int value)
        {
            value = 0;
            if (!_isset)
                return false;
            if (_value != null)
            {
                if (_value is int)
                {
                    value = (int)_value;
                    return true;
                }
                if (_value is double)
                {
                    value = (int)(double)_value;
                    return true;
                }
                if (_value is float)
                {
                    value = (int)(float)_value;
                    return true;
                }
            }
            throw new Exception(string.Format("bit {0} is not an int", _name));
        }

        /// <summary>
        /// Double, float and int are all widened to double, so int 5 gives 5.0.
        /// </summary>
        public bool TryGetDouble(out double value)
        {
            value = 0;
            if (!_isset)
                return false;
            if (_value != null)
            {
                if (_value is double)
                {
                    value = (double)_value;
                    return true;
                }
                if (_value is float)
                {
                    value = (float)_value;
                    return true;
                }
                if (_value is int)
                {
                    value = (int)_value;
                    return true;
                }
            }
            throw new Exception(string.Format("bit {0} is not an double", _name));
        }

        /// <summary>
        /// Returns true with null for a set null value, unlike the numeric Try methods, which throw
        /// on null.
        /// </summary>
        public bool TryGetString(out string value)
        {
            value = null;
            if (!_isset)
                return false;
            if (_value == null)
            {
                value = null;
                return true;
            }
            if (_value is string)
            {
                value = (string)_value;
                return true;
            }
            throw new Exception(string.Format("bit {0} is not a string", _name));
        }

        public bool TryGetJList(out JList value)
        {
            value = null;
            if (!_isset)
                return false;
            if (_value == null)
            {
                value = null;
                return true;
            }
            if (_value is JList)
            {
                value = (JList)_value;
                return true;
            }
            throw new Exception(string.Format("bit {0} is not a JList", _name));
        }

        public bool TryGetJDictionary(out JDictionary value)
        {
            value = null;
            if (!_isset)
                return false;
            if (_value == null)
            {
                value = null;
                return true;
            }
            if (_value is JDictionary)
            {
                value = (JDictionary)_value;
                return true;
            }
            throw new Exception(string.Format("bit {0} is not a JDictionary", _name));
        }
        
        
        private CallingThreadEvent<Action<Bit>> ChangedEvent;
        /// <summary>
        /// Handlers are stored in ChangedEvent and called by OnChanged with this Bit after each Set
        /// or Unset that changes it.
        /// </summary>
        public event Action<Bit> Changed { add { ChangedEvent.Add(value); } remove { ChangedEvent.Remove(value); } }
    }
}
