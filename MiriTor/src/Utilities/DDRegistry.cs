/*
 * Reads the Windows registry through P/Invoke calls into advapi32 and can write keys out as text
 * in the .reg format that regedit imports. The outer class holds the root key objects, enums that
 * mirror Win32 constants, and static helpers. Those helpers turn raw value bytes into .NET objects
 * and turn objects back into .reg data text. The nested RegistryKey owns one native key handle.
 * OpenSubKey opens a child and wraps the new handle, and a value read first queries type and size,
 * then fills an exact buffer, filters by type and converts. Export writes a key's values and then
 * recurses into every subkey, opening and disposing each child in turn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using Microsoft.Win32;

namespace MiriTor.Utilities
    {
    /// <summary>
    /// Holds the interop declarations, the shared root keys and the stateless conversion helpers
    /// that the nested RegistryKey calls for every read and export.
    /// </summary>
    public class DDRegistry
        {
        #region Registry Roots
        /// <summary>
        /// Predefined root handle values. They need unchecked because 0x80000000 and above do not
        /// fit in int, so they are stored as negative ints. The RegistryKey constructor passes them
        /// to new IntPtr(int), which sign-extends them in a 64-bit process.
        /// </summary>
        public enum eHKEY : int
            {
            CLASSES_ROOT = unchecked ((int)0x80000000),
            CURRENT_USER = unchecked ((int)0x80000001),
            LOCAL_MACHINE = unchecked ((int)0x80000002),
            USERS = unchecked ((int)0x80000003),
            PERFORMANCE_DATA = unchecked ((int)0x80000004),
            CURRENT_CONFIG = unchecked ((int)0x80000005),
            DYN_DATA = unchecked ((int)0x80000006),
            }
        #endregion
        #region Registry Key Access Types
        /// <summary>
        /// Access rights passed as samDesired to RegOpenKeyEx. Because the enum is Flags, the
        /// values can be combined with |, for example READ | WOW64_64KEY. EXECUTE and READ share
        /// one value, so the read-only OpenSubKey overloads get the same rights as READ.
        /// </summary>
        [System.Flags()]
        public enum eKEY : uint
            {
            ALL_ACCESS = 983103u,
            CREATE_LINK = 32u,
            CREATE_SUB_KEY = 4u,
            ENUMERATE_SUB_KEYS = 8u,
            EXECUTE = 131097u,
            NOTIFY = 16u,
            QUERY_VALUE = 1u,
            READ = 131097u,
            SET_VALUE = 2u,
            WOW64_32KEY = 512u,
            WOW64_64KEY = 256u,
            WRITE = 131078u,
            }
        #endregion
        #region Registry Value Types
        
        /// <summary>
        /// Type codes that RegQueryValueEx reports. DWORD/DWORD_LITTLE_ENDIAN share 4 and
        /// QWORD/QWORD_LITTLE_ENDIAN share 11. A switch can therefore name only one of each pair,
        /// because listing both as case labels is a duplicate-case compile error.
        /// </summary>
        public enum eValueType : uint
            {
            NONE = 0u,
            SZ = 1u,
            EXPAND_SZ = 2u,
            BINARY = 3u,
            DWORD = 4u,
            DWORD_LITTLE_ENDIAN = 4u,
            DWORD_BIG_ENDIAN = 5u,
            LINK = 6u,
            MULTI_SZ = 7u,
            RESOURCE_LIST = 8u,
            FULL_RESOURCE_DESCRIPTOR = 9u,
            RESOURCE_REQUIREMENTS_LIST = 10u,
            QWORD = 11u,
            QWORD_LITTLE_ENDIAN = 11u,
            }

        /// <summary>
        /// Read options. The low bits choose which value types FilterValue accepts, and RT_ANY
        /// covers all of them. NOEXPAND stops GetValueObject from expanding %VAR% references, and
        /// DoGetValue tests ZEROONFAILURE.
        /// </summary>
        [System.Flags()]
        public enum eValueTypeFlag : uint
            {
            NONE = 0u,
            RT_ANY = 65535u,
            RT_DWORD = 24u,
            RT_QWORD = 72u,
            RT_REG_BINARY = 8u,
            RT_REG_DWORD = 16u,
            RT_REG_EXPAND_SZ = 4u,
            RT_REG_MULTI_SZ = 32u,
            RT_REG_NONE = 1u,
            RT_REG_QWORD = 64u,
            RT_REG_SZ = 2u,
            NOEXPAND = 268435456u,
            ZEROONFAILURE = 536870912u,
            }
        #endregion
        #region Registry Save/Restore
        /// <summary>
        /// Format values passed straight to RegSaveKeyEx by Save(fileName, format).
        /// </summary>
        public enum eRegFormat : uint
            {
            STANDARD_FORMAT = 1u,
            LATEST_FORMAT = 2u,
            NO_COMPRESSION = 4u,
            }
        #endregion
        #region Registry Entry Points
        /// <summary>
        /// CharSet.Auto binds these to the Unicode (W) entry points on current Windows, so all
        /// StringBuilder capacities and length counts below are in UTF-16 chars. Each import
        /// returns a Win32 error code where 0 means success, and callers turn nonzero codes into
        /// Win32Exception.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyEx", CharSet = CharSet.Auto)]
        private static extern int RegOpenKeyEx (IntPtr hKey, string subKey, uint Options, eKEY samDesired, out IntPtr hkResult);
        [DllImport("advapi32.dll", EntryPoint="RegCloseKey", CharSet=CharSet.Auto)]
        private static extern int RegCloseKey(IntPtr hKey);
        [DllImport("advapi32.dll", EntryPoint="RegEnumKeyEx", CharSet=CharSet.Auto)]
        private static extern int RegEnumKeyEx(IntPtr hkey, uint index, StringBuilder pName, ref uint ccName, IntPtr reserved, StringBuilder pClass, ref uint ccClass, out Int64 ftLastWriteTime);
        [DllImport("advapi32.dll", EntryPoint = "RegSaveKey", CharSet = CharSet.Auto)]
        private static extern int RegSaveKey (IntPtr hkey, string fileName, IntPtr scurityAttributes);
        [DllImport("advapi32.dll", EntryPoint = "RegSaveKeyEx", CharSet = CharSet.Auto)]
        private static extern int RegSaveKeyEx (IntPtr hkey, string fileName, IntPtr securityAttributes, eRegFormat format);
        /// <summary>
        /// Overload that takes IntPtr for class, class length and write time, so GetSubKeyNames can
        /// pass IntPtr.Zero and fetch names only.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="RegEnumKeyEx", CharSet=CharSet.Auto)]
        private static extern int RegEnumKeyEx(IntPtr hkey, uint index, StringBuilder pName, ref uint ccName, IntPtr reserved,
            IntPtr pClass, IntPtr ccClass, IntPtr ftLastWriteTime);
        [DllImport("advapi32.dll", EntryPoint="RegEnumValue", CharSet=CharSet.Auto)]
        private static extern int RegEnumValue(IntPtr hkey, uint index, StringBuilder pValueName, ref uint ccValueName, IntPtr pReserved, IntPtr pType, byte[] pData, uint cbData);
        /// <summary>
        /// Overload with IntPtr type and data arguments. The enumeration loops pass IntPtr.Zero for
        /// all of them so that only the value name is copied into the StringBuilder.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="RegEnumValue", CharSet=CharSet.Auto)]
        private static extern int RegEnumValue(IntPtr hKey, uint Index, StringBuilder pValueName, ref uint ccValueName, IntPtr pReserved, IntPtr pType, IntPtr pData, IntPtr pcbData);
        [DllImport("advapi32.dll", EntryPoint="RegQueryInfoKey", CharSet=CharSet.Auto)]
        private static extern int RegQueryInfoKey(IntPtr hkey, ref StringBuilder pClass, ref uint ccClass, IntPtr lpReserved, out uint cSubKeys, out uint ccMaxSubKeyLen, out uint ccMaxClassLen, out uint cValues, out uint ccMaxValueNameLen, out uint ccMaxValueLen, out uint cbSecurityDescriptor, out uint ftLastWriteTime);
        [DllImport("advapi32.dll", EntryPoint="RegQueryInfoKey", CharSet=CharSet.Auto)]
        private static extern int RegQueryInfoKey(IntPtr hkey, IntPtr lpClass, IntPtr lpccClass, IntPtr lpReserved, out uint cSubKeys, out uint ccMaxSubKeyLen, out uint ccMaxClassLen, out uint cValues, out uint ccMaxValueNameLen, out uint cbMaxValueLen, IntPtr lpcSecurityDescriptor, IntPtr lpftLastWriteTime);
        /// <summary>
        /// Fills a caller-sized byte array with the value's data. In every call here the string
        /// argument is the value name, not a subkey path.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", CharSet = CharSet.Auto)]
        private static extern int RegQueryValueEx(IntPtr hkey, string pSubKey, IntPtr lpReserved, out eValueType Type, byte[] pData, ref uint cbData);
        /// <summary>
        /// Called by GetValueInfo with a null data pointer, so the API only reports the value's
        /// type and the byte count it needs.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", CharSet = CharSet.Auto)]
        private static extern int RegQueryValueEx(IntPtr hkey, string pSubKey, IntPtr lpReserved, out eValueType Type, IntPtr pData, ref uint cbData);
        #endregion
        #region Registry Predefines
        /// <summary>
        /// Shared root key objects built through the protected internal constructor, which marks
        /// them constant so Dispose never closes their predefined handles.
        /// </summary>
        public static readonly RegistryKey ClassesRoot = new RegistryKey(eHKEY.CLASSES_ROOT);
        public static readonly RegistryKey CurrentUser = new RegistryKey(eHKEY.CURRENT_USER);
        public static readonly RegistryKey LocalMachine = new RegistryKey(eHKEY.LOCAL_MACHINE);
        public static readonly RegistryKey Users = new RegistryKey(eHKEY.USERS);
        public static readonly RegistryKey PerformanceData = new RegistryKey(eHKEY.PERFORMANCE_DATA);
        public static readonly RegistryKey CurrentConfig = new RegistryKey(eHKEY.CURRENT_CONFIG);
        #endregion
        #region Registry Constants
        private const int MAX_KEYNAME_SIZE   = 255;             // maximum key name length
        /// <summary>
        /// Caps buffer growth in the value-enumeration loops. Once the name buffer has reached this
        /// many chars and a name still does not fit, they throw InvalidOperationException rather
        /// than grow again.
        /// </summary>
        private const int MAX_VALUENAME_SIZE = 16383;           // maximum value name length
        /// <summary>
        /// FILE_NOT_FOUND lets GetValueInfo report a missing value as false instead of throwing.
        /// NO_MORE_ITEMS is the normal end of an enumeration, and MORE_DATA triggers a larger name
        /// buffer and a retry.
        /// </summary>
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_NO_MORE_ITEMS = 259;

        private const int ERROR_MORE_DATA = 234;
        #endregion

        /// <summary>
        /// Gives the full root name used inside [ ] section headers. OpenSubKey also uses it as the
        /// prefix for child names. An unlisted value returns null, and null concatenates as an
        /// empty string in child names.
        /// </summary>
        public static string KeyName(eHKEY key)
            {
            switch (key)
                {
                case eHKEY.CLASSES_ROOT: return "HKEY_CLASSES_ROOT";
                case eHKEY.CURRENT_USER: return "HKEY_CURRENT_USER";
                case eHKEY.LOCAL_MACHINE: return "HKEY_LOCAL_MACHINE";
                case eHKEY.USERS: return "HKEY_USERS";
                case eHKEY.PERFORMANCE_DATA: return "HKEY_PERFORMANCE_DATA";
                case eHKEY.CURRENT_CONFIG: return "HKEY_CURRENT_CONFIG";
                case eHKEY.DYN_DATA: return "HKEY_DYN_DATA";
                default:    return null;
                }
            }


        #region private helper methods
        /// <summary>
        /// Converts the bytes RegQueryValueEx returned into a typed object. String types are
        /// decoded as UTF-16 with trailing NULs trimmed, DWORD and QWORD values are read from the
        /// start of the buffer in machine byte order, and other types stay as raw byte arrays. The
        /// method returns true in every case, so DoGetValue reports success for any value that
        /// passed the type filter.
        /// </summary>
        private static bool GetValueObject(eValueType objType, eValueTypeFlag flags,
                                           byte[] buffer, out object obj)
            {
            char[] tc;
            string s;
            // Holds the single NUL char, which serves both as the TrimEnd set and as the MULTI_SZ
            // split separator.
            char[] nullch = new char[1] {'\0' };
            tc = nullch;
            obj = null;
            switch (objType)
                {
                case eValueType.NONE:
                    obj = null;
                    break;
                case eValueType.SZ:
                    s = Encoding.Unicode.GetString (buffer, 0, buffer.Length);
                    obj = s.TrimEnd(tc);
                    break;
                case eValueType.EXPAND_SZ:
                    s = Encoding.Unicode.GetString(buffer, 0, buffer.Length);
                    // Expansion runs before the trim. A NOEXPAND read, as GetRegValue uses for
                    // export, keeps %VAR% text exactly as stored.
                    if ((flags & eValueTypeFlag.NOEXPAND) == 0)
                        s = Environment.ExpandEnvironmentVariables(s);
                    obj = s.TrimEnd(tc);
                    break;
                case eValueType.BINARY:
                    obj = buffer;
                    break;
                case eValueType.DWORD:
                    obj = BitConverter.ToInt32(buffer, 0);
                    break;
                case eValueType.DWORD_BIG_ENDIAN:
                    // Reverses the first four bytes in place inside the caller's buffer, so stored
                    // big-endian bytes read correctly. For example, 00 00 01 00 becomes 00 01 00
                    // 00, and on a little-endian machine that yields 256.
                    Array.Reverse(buffer, 0, 4);
                    obj = BitConverter.ToInt32(buffer, 0);
                    break;
                case eValueType.LINK:
                    s = Encoding.Unicode.GetString(buffer, 0, buffer.Length);
                    obj = s.TrimEnd(tc);
                    break;
                case eValueType.MULTI_SZ:
                    s = Encoding.Unicode.GetString(buffer, 0, buffer.Length);
                    // Drops the final two chars, meaning the last string's terminator and the list
                    // terminator, and then splits on NUL. For example, "a\0b\0\0" (5 chars)
                    // becomes "a\0b", which splits to ["a","b"]. Math.Max keeps the length from
                    // going negative on buffers shorter than two chars.
                    obj = s.Substring(0, Math.Max(0, s.Length-2)).Split (tc);
                    break;
                case eValueType.QWORD:
                    obj = BitConverter.ToInt64(buffer, 0);
                    break;
                // Resource lists and unlisted types come back as the raw buffer, which
                // GetRegString later casts to byte[].
                default:
                    obj = buffer;
                    break;
                }
             return true;
            }

        /// <summary>
        /// Writes the prefix, then each byte as two lowercase hex digits and a comma, then removes
        /// the last comma. For example, "hex:" with {0x01,0xAB} gives "hex:01,ab", and empty data
        /// gives just the prefix.
        /// </summary>
        private static string BuildHexString(string prefix, byte[] data)
            {
            var sb = new StringBuilder(prefix);
            foreach (var b in data)
                sb.Append(string.Format("{0:x2},", b));
            if (data.Length > 0)
                sb.Length -= 1;
            return sb.ToString();
            }
        /// <summary>
        /// Wraps a long .reg line into continuation lines in the style of regedit. Each cut ends at
        /// a comma followed by a backslash, CRLF and a two-space indent. The first cut takes the
        /// first comma at or after len-4, but never before start. Later cuts search from l+len-6,
        /// which allows for the indent. Worked example: with len 80 and start 20, the first search
        /// begins at index 76. The loop stops when IndexOf finds no further comma or the next
        /// search point passes the end, and any remaining text is appended unwrapped.
        /// </summary>
        private static string SplitHexString(string s, int start, int len)
            {
            var l = 0;
            var p = len - 4;
            if (p < start)
                p = start;
            var sb = new StringBuilder();
            var n = s.IndexOf(',', p);
            while (n > 0)
                {
                sb.Append(s.Substring(l, n - l + 1));
                sb.Append("\\\r\n  ");
                l = n + 1;
                p = l + len - 6;
                if (p >= s.Length)
                    break;
                n = s.IndexOf(',', p);
                }
            if (l < s.Length)
                sb.Append(s.Substring(l));
            return sb.ToString();
            }
        /// <summary>
        /// Formats a value object as the data half of a .reg line, after "name=". Examples: SZ
        /// gives a quoted string with \ and " escaped, and DWORD 255 gives "dword:000000ff". Other
        /// types become hex(n): byte lists. The casts expect the object shapes GetValueObject
        /// produces. NONE and unlisted types return null, and appending null to a StringBuilder
        /// adds nothing, so GetRegValue then yields only the name part.
        /// </summary>
        private static string GetRegString(eValueType valueType, object obj)
            {
            string s;
            byte[] buffer, b;
            StringBuilder sb;
            string[] vs;
            switch (valueType)
                {
                case eValueType.NONE:
                    // doesn't make sense to return NONE values - we don't know how to format them.
                    break;
                case eValueType.SZ:
                    s = (string)obj;
                    s = s.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    return "\"" + s + "\"";
                case eValueType.EXPAND_SZ:
                    buffer = Encoding.Unicode.GetBytes((string)obj);
                    // GetValueObject trimmed the terminating NUL, so the two bytes of the UTF-16
                    // terminator are added back here, as stored data has them.
                    return BuildHexString("hex(2):", buffer) + ",00,00";
                case eValueType.BINARY:
                    return BuildHexString("hex:", (byte[])obj);
                case eValueType.DWORD:
                    return string.Format("dword:{0:x8}", (int)obj);
                case eValueType.DWORD_BIG_ENDIAN:
                    // Undoes the reversal GetValueObject made, giving back the stored big-endian
                    // bytes. For example, 256 gives bytes 00 01 00 00 on little-endian, which
                    // reverse to "hex(5):00,00,01,00".
                    b = BitConverter.GetBytes((int)obj);
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(b);
                    return BuildHexString("hex(5):", b);
                case eValueType.LINK:
                    buffer = Encoding.Unicode.GetBytes((string)obj);
                    return BuildHexString("hex(6):", buffer) + ",00,00";
                // Each string's UTF-16 bytes are followed by a 00,00 terminator, and one more
                // 00,00 closes the list. For example, ["a"] gives "hex(7):61,00,00,00,00,00".
                case eValueType.MULTI_SZ:
                    sb = new StringBuilder("hex(7):");
                    vs = (string[])obj;
                    foreach (var v in vs)
                    {
                        buffer = Encoding.Unicode.GetBytes(v);
                        foreach (var ch in buffer)
                            sb.Append(string.Format("{0:x2},", ch));
                        sb.Append("00,00,");
                    }
                    sb.Append("00,00");
                    return sb.ToString();
                case eValueType.RESOURCE_LIST:
                    return BuildHexString("hex(8):", (byte[])obj);
                case eValueType.FULL_RESOURCE_DESCRIPTOR:
                    return BuildHexString("hex(9):", (byte[])obj);
                case eValueType.RESOURCE_REQUIREMENTS_LIST:
                    return BuildHexString("hex(a):", (byte[])obj);
                case eValueType.QWORD:
                    // Reversed only on big-endian machines, so the output is always little-endian
                    // as stored. For example, 1 gives "hex(b):01,00,00,00,00,00,00,00".
                    b = BitConverter.GetBytes((Int64)obj);
                    if (!BitConverter.IsLittleEndian)
                        Array.Reverse(b);
                    return BuildHexString("hex(b):", b);
                }
            return null;
            }
        /// <summary>
        /// Decides whether a value's type is accepted by the flags. If every RT_ANY bit is set, any
        /// type passes. Otherwise the type maps to its RT_REG_ bit, which must be present in flags.
        /// Big-endian DWORD counts as RT_REG_DWORD. LINK and the resource types map to NONE, so
        /// they pass only under RT_ANY. For example, flags RT_REG_SZ with an EXPAND_SZ value gives
        /// false.
        /// </summary>
        private static bool FilterValue(eValueType valueType, eValueTypeFlag flags)
            {
            eValueTypeFlag f;
            if ((flags & eValueTypeFlag.RT_ANY) == eValueTypeFlag.RT_ANY)
                return true;
            switch (valueType)
                {
                case eValueType.NONE: f=eValueTypeFlag.RT_REG_NONE; break;
                case eValueType.SZ: f=eValueTypeFlag.RT_REG_SZ; break;
                case eValueType.EXPAND_SZ: f =eValueTypeFlag.RT_REG_EXPAND_SZ; break;
                case eValueType.BINARY: f = eValueTypeFlag.RT_REG_BINARY; break;
                case eValueType.DWORD: f = eValueTypeFlag.RT_REG_DWORD; break;
                case eValueType.DWORD_BIG_ENDIAN: f = eValueTypeFlag.RT_REG_DWORD; break;
                case eValueType.MULTI_SZ: f = eValueTypeFlag.RT_REG_MULTI_SZ; break;
                case eValueType.QWORD: f = eValueTypeFlag.RT_REG_QWORD; break;
                default: f = eValueTypeFlag.NONE; break;
                }
            return (flags & f) != 0;
            }
        /// <summary>
        /// Gives the empty form of each type: "" for strings, empty arrays, boxed int 0 for DWORDs
        /// and long 0L for QWORD. NONE and unlisted types give null.
        /// </summary>
        private static object GetNullValue(eValueType objType)
            {
            object t;
            switch (objType)
                {
                case eValueType.NONE: t = null; break;
                case eValueType.SZ: t = string.Empty; break;
                case eValueType.EXPAND_SZ: t = string.Empty; break;
                case eValueType.BINARY: t = new byte[0]; break;
                case eValueType.DWORD: t = 0; break;
                case eValueType.DWORD_BIG_ENDIAN: t = 0; break;
                case eValueType.LINK: t = string.Empty; break;
                case eValueType.MULTI_SZ: t = new string[0]; break;
                case eValueType.QWORD: t = 0L; break;
                default: t = null; break;
                }
            return t;
            }
        #endregion
        /// <summary>
        /// Wraps one native key handle together with its full path name. Keys returned by
        /// OpenSubKey own their handle and must be disposed. The shared root instances are constant
        /// and are never closed.
        /// </summary>
        public class RegistryKey : IDisposable
            {
            #region Constructors
            /// <summary>
            /// Used only by OpenSubKey, with a handle it just opened and the parent's name joined
            /// to the child name by a backslash.
            /// </summary>
            private RegistryKey(IntPtr hkey, string name)
                {
                this.hKey = hkey;
                this.name = name;
                }
            /// <summary>
            /// Builds a root key from a predefined handle value and flags it constant so that
            /// Dispose leaves the handle alone.
            /// </summary>
            protected internal RegistryKey(eHKEY Key)
                {
                hKey = new IntPtr((int)Key);
                this.name = KeyName(Key);
                isConstant = true;
                }
            /// <summary>
            /// Closes the handle if the owner never called Dispose. The false argument skips
            /// clearing managed fields.
            /// </summary>
            ~RegistryKey()
                {
                Dispose(false);
                }
            #endregion
            #region destructors
            /// <summary>
            /// Disposes of any open resources
            /// </summary>
            /// <remarks>
            /// You must call Dispose as soon as possible to release handles to unmanged
            /// system resources, do not wait for GC
            /// </remarks>
            public void Dispose()
                {
                Dispose(true);
                GC.SuppressFinalize (this);
                }

            /// <summary>
            /// internal dispose method
            /// </summary>
            protected virtual void Dispose(bool freeManaged)
                {
                // The disposed flag turns repeat calls into no-ops, so a handle is closed at most
                // once whether Dispose or the finalizer runs first. The result of RegCloseKey is
                // not checked.
                if (!disposed)
                    {
                    if (!isConstant)
                        DDRegistry.RegCloseKey(hKey);
                    if (freeManaged)
                        name = null;
                    disposed = true;
                    }
                }
            #endregion
            #region properties
            public string Name
                {
                get { return name; }
                }
            /// <summary>
            /// Each read makes a fresh RegQueryInfoKey call, so reading SubKeyCount and ValueCount
            /// costs two native calls.
            /// </summary>
            public int SubKeyCount
                {
                get { uint count, countVal; GetInfoCount(out count, out countVal); return (int)count; }
                }
            public int ValueCount
                {
                get { uint count, countVal; GetInfoCount(out count, out countVal); return (int)countVal; }
                }
            #endregion   
            #region public methods
            /// <summary>
            /// Retrieves Names of all subkeys for this registry entry
            /// </summary>
            public List<string> GetSubKeyNames()
            {
            // 256 chars holds any key name of up to 255 chars plus its terminator. readSize is
            // reset every pass because the API overwrites it with the length of the name it
            // copied, in chars without the NUL. Any nonzero code ends the loop, and only
            // NO_MORE_ITEMS counts as a normal finish.
            StringBuilder namebuff = new StringBuilder(256);    // buffer for the names
            List<string> results = new List<string>();
            uint index = 0;
            int result = 0;
            while (true)
                {
                uint readSize = (uint)namebuff.Capacity;
                result = RegEnumKeyEx(hKey, index++, namebuff, ref readSize, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (result != 0)
                    break;
                results.Add(namebuff.ToString (0, (int)readSize));
                }
            if (result != ERROR_NO_MORE_ITEMS)
                throw new Win32Exception(result);

            return results;        
            }
            /// <summary>
            /// Retrieve Names of all values for this registry subkey
            /// </summary>
            public List<string> GetValueNames()
                {
                // Walks value names by index starting at 0 until NO_MORE_ITEMS. The empty string
                // stands for the default value when it is present.
                StringBuilder namebuff = new StringBuilder(1024);
                List<string> results = new List<string>();
                uint index = 0;
                int result = 0;
                while (true)
                    {
                    uint readSize = (uint)namebuff.Capacity;
                    result = RegEnumValue(hKey, index++,
                        namebuff, ref readSize, 
                        IntPtr.Zero, IntPtr.Zero, 
                        IntPtr.Zero, IntPtr.Zero);
                    if (result == 0)
                        results.Add(namebuff.ToString(0, (int)readSize));
                    else
                        {
                        if (result == ERROR_NO_MORE_ITEMS)
                            break;
                        if (result == ERROR_MORE_DATA)
                            {
                            // On MORE_DATA the buffer grows to twice the returned readSize.
                            // index-- undoes the post-increment so the same entry is retried.
                            // Growth stops with an exception once capacity has reached
                            // MAX_VALUENAME_SIZE.
                            if (namebuff.Capacity >= MAX_VALUENAME_SIZE)
                                throw new InvalidOperationException("Registry valuename size too long");
                            namebuff.EnsureCapacity((int)readSize * 2);
                            index--;
                            continue;
                            }
                        throw new Win32Exception(result);
                        }
                    }
                return results;
            }
            /// <summary>
            /// Retrieve the registry type of a particular value
            /// </summary>
            public Microsoft.Win32.RegistryValueKind GetValueKind(string name)
                {
                eValueType valueType;
                uint valueSize;
                GetValueInfo(name, out valueType, out valueSize);
                switch (valueType)
                    {                    
                    case eValueType.NONE: return Microsoft.Win32.RegistryValueKind.Unknown;
                    case eValueType.SZ: return Microsoft.Win32.RegistryValueKind.String;
                    case eValueType.EXPAND_SZ:return Microsoft.Win32.RegistryValueKind.ExpandString;
                    case eValueType.BINARY:return Microsoft.Win32.RegistryValueKind.Binary;
                    case eValueType.DWORD:return Microsoft.Win32.RegistryValueKind.DWord;
                    case eValueType.DWORD_BIG_ENDIAN: return Microsoft.Win32.RegistryValueKind.DWord;
                    case eValueType.MULTI_SZ: return Microsoft.Win32.RegistryValueKind.MultiString;
                    case eValueType.QWORD: return Microsoft.Win32.RegistryValueKind.QWord;
                    default: return Microsoft.Win32.RegistryValueKind.Unknown;
                    }
                }
            /// <summary>
            /// Builds one complete .reg line such as "name"=data, or @=data for the default value.
            /// It reads with NOEXPAND so expandable strings are exported exactly as stored. A
            /// missing value returns null. start approximates the length of the name part, and
            /// SplitHexString uses it so no wrap point falls inside the name.
            /// </summary>
            public string GetRegValue(string name)
                {
                object obj;
                eValueType valueType;
                if (!DoGetValue(name, out obj, out valueType, eValueTypeFlag.RT_ANY | eValueTypeFlag.NOEXPAND)) 
                    return null;
                StringBuilder sb = new StringBuilder ();
                int start;
                if (name == string.Empty)
                    {
                    sb.Append("@=");
                    start = 1;
                    }
                else
                    {
                    sb.Append("\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"=");
                    start = name.Length + 2;
                    }
                sb.Append(GetRegString(valueType, obj));
                string s = sb.ToString();
                // Only lines longer than 80 chars of the listed hex-formatted types are wrapped.
                // Other types stay on one line at any length.
                if (s.Length > 80)
                    {
                    switch (valueType)
                        {
                        case eValueType.EXPAND_SZ:
                        case eValueType.BINARY:
                        case eValueType.LINK:
                        case eValueType.MULTI_SZ:
                        case eValueType.RESOURCE_LIST:
                        case eValueType.FULL_RESOURCE_DESCRIPTOR:
                        case eValueType.RESOURCE_REQUIREMENTS_LIST:
                            return SplitHexString(s, start + 8, 80);
                        }
                    }
                return s;
            }
            /// <summary>
            /// The first element is the key's name without brackets, followed by one formatted line
            /// for each value in enumeration order.
            /// </summary>
            public List<string> GetRegValues()
                {
                var l = new List<string>();
                l.Add(name);
                GetRegValues(l);
                return l;
                }
            /// <summary>
            /// Writes depth-first: the [key] header and its values, a blank line separating
            /// sections, then each subkey in turn. Each child is opened with the read-only default,
            /// exported without the version header and disposed before the next one opens.
            /// </summary>
            public void Export(TextWriter writer, bool writeHeader)
                {
                if (writeHeader)
                    {
                    writer.WriteLine("Windows Registry Editor Version 5.00");
                    writer.WriteLine();
                    }
                WriteRegValues(writer);
                writer.WriteLine();
                var keys = GetSubKeyNames();
                RegistryKey k;
                foreach (var key in keys)
                    {
                    k = OpenSubKey(key);
                    k.Export(writer, false);
                    k.Dispose();
                    }
                }
            /// <summary>
            /// new StreamWriter(path) creates or overwrites the file and writes UTF-8 without a
            /// byte-order mark. The header is written once at the top level only.
            /// </summary>
            public void Export(string filename)
                {
                var t = new StreamWriter(filename);
                Export(t, true);
                t.Close();
                }
            public void Export(string subKey, string filename)
                {
                // Opens subKey relative to this key with read access and exports it as a separate
                // file with its own header.
                OpenSubKey(subKey).Export(filename);
                }
            /// <summary>
            /// Retrieves the specified registry with the specified name
            /// </summary>
            public object GetSubKeyValue(string subKey, string name)
            {
                            // Opens the subkey for every call. A missing subkey throws
                            // Win32Exception from OpenSubKey, while a missing value returns null.
                            return OpenSubKey(subKey).GetValue(name); 
            }               
            public object GetSubKeyValue(string subKey, string name, object defValue)
                {
                return OpenSubKey (subKey).GetValue (name, defValue);
                }
                
            public object GetSubKeyValue(string subKey, string name, object defValue, eValueTypeFlag flags)
            {
                            return OpenSubKey(subKey).GetValue(name, defValue, flags); 
            }               
                
            /// <summary>
            /// Retrieves the specified registry with the specified name
            /// </summary>
            public object GetValue(string name)
            {
                            // Uses RT_ANY without NOEXPAND, so expandable strings come back with
                            // environment variables already expanded.
                            return GetValue(name, null, eValueTypeFlag.RT_ANY); 
            }               
            
            /// <summary>
            /// Retrieves the specified registry with the specified name
            /// </summary>
            public object GetValue (string name, object defValue)
            {
                            return GetValue (name, defValue, eValueTypeFlag.RT_ANY); 
            }               
            /// <summary>
            /// Retrieves the specified registry with the specified name
            /// </summary>
            public object GetValue(string name, object defValue, eValueTypeFlag flags)
            {
            // Returns defValue both when the value is absent and when its type is rejected by the
            // flags. Read errors other than "not found" still throw.
            object result;
            eValueType valueType;
            if (DoGetValue(name, out result, out valueType, flags))
                return result;
            return defValue;
            }
            /// <summary>
            /// Maps the .NET DoNotExpandEnvironmentNames option onto NOEXPAND, keeping RT_ANY so
            /// that any type is accepted.
            /// </summary>
            public object GetValue (string name, object defValue, RegistryValueOptions opts)
                {
                eValueTypeFlag flags = eValueTypeFlag.RT_ANY;
                if ((opts & RegistryValueOptions.DoNotExpandEnvironmentNames) == RegistryValueOptions.DoNotExpandEnvironmentNames)
                    flags |= eValueTypeFlag.NOEXPAND;
                return GetValue(name, defValue, flags);
                }
            /// <summary>
            /// Opens a registry subkey with the specified name using the read only access mode
            /// </summary>
            public RegistryKey OpenSubKey(string subKeyName)
                {
                return OpenSubKey(subKeyName, eKEY.EXECUTE);
                }
            /// <summary>
            /// Opens a registry subkey with the specified name and writes access mode as specified
            /// </summary>
            public RegistryKey OpenSubKey(string subKeyName, bool writeable)
                {
                eKEY flags = writeable ? eKEY.WRITE : eKEY.EXECUTE;
                return OpenSubKey(subKeyName, flags);
                }
            /// <summary>
            /// Any nonzero result, including a key that does not exist, throws Win32Exception. The
            /// caller owns the returned key and has to Dispose it to close the new handle.
            /// </summary>
            public RegistryKey OpenSubKey(string subKeyName, eKEY access)
                {
                IntPtr hKeyResult;
                uint result = (uint)DDRegistry.RegOpenKeyEx(hKey, subKeyName, 0, access, out hKeyResult);
                if (result != 0)
                     throw new Win32Exception((int)result);
                return new RegistryKey(hKeyResult, this.Name + "\\" + subKeyName);
                }
            /// <summary>
            /// Saves the registry to its own file
            /// </summary>
            public void Save(string fileName)
                {
                // Writes this key and its subtree to a file through RegSaveKey. A nonzero result
                // is thrown as Win32Exception.
                var result = DDRegistry.RegSaveKey(hKey, fileName, IntPtr.Zero);
                if (result != 0)
                    throw new Win32Exception((int)result);
                }
            /// <summary>
            /// Saves the registry to its own file
            /// </summary>
            public void Save (string fileName, eRegFormat format)
                {
                // Same as Save(fileName) but passes the chosen eRegFormat to RegSaveKeyEx.
                uint result = (uint)DDRegistry.RegSaveKeyEx(hKey, fileName, IntPtr.Zero, format);
                if (result != 0)
                    throw new Win32Exception((int)result);
                }
            #endregion
            #region private methods

            /// <summary>
            /// Uses the same enumerate-and-grow loop as GetValueNames, but formats each value
            /// through GetRegValue, which makes two more queries per value. Lines for which
            /// GetRegValue returns null are skipped.
            /// </summary>
            private void GetRegValues(List<string> result)
                {
                StringBuilder namebuff = new StringBuilder(1024);
                uint index = 0;
                int t;
                while (true)
                    {
                    var readSize = (uint)namebuff.Capacity;
                    t = RegEnumValue(hKey, index++,
                        namebuff, ref readSize,
                        IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, IntPtr.Zero);
                    if (t == 0)
                        {
                        string n = namebuff.ToString(0, (int)readSize);
                        var s = GetRegValue(n);
                        if (s != null)
                            result.Add(s);
                        }
                    else
                        {
                        if (t == ERROR_NO_MORE_ITEMS)
                            return;
                        if (t == (int)ERROR_MORE_DATA)
                            {
                            if (namebuff.Capacity >= MAX_VALUENAME_SIZE)
                                throw new InvalidOperationException("Registry valuename size too long");
                            namebuff.EnsureCapacity((int)readSize * 2);
                            index--;
                            continue;
                            }
                        throw new Win32Exception(t);
                        }
                    }
                }
            /// <summary>
            /// Writes the [name] header and then streams each formatted value straight to writer.
            /// The retry and error rules match GetRegValues.
            /// </summary>
            private void WriteRegValues(TextWriter writer)
                {
                writer.WriteLine("[" + name + "]");
                StringBuilder namebuff = new StringBuilder(1024);
                uint index = 0;
                int t;
                while (true)
                    {
                    var readSize = (uint)namebuff.Capacity;
                    t = RegEnumValue(hKey, index++,
                        namebuff, ref readSize,
                        IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, IntPtr.Zero);
                    if (t == 0)
                        {
                        string n = namebuff.ToString(0, (int)readSize);
                        var s = GetRegValue (n);
                        if (s != null)
                            writer.WriteLine(s);
                        }
                    else
                        {
                        if (t == ERROR_NO_MORE_ITEMS)
                            return;
                        if (t == (int)ERROR_MORE_DATA)
                            {
                            if (namebuff.Capacity >= MAX_VALUENAME_SIZE)
                                throw new InvalidOperationException("Registry valuename size too long");
                            namebuff.EnsureCapacity((int)readSize * 2);
                            index--;
                            continue;
                            }
                        throw new Win32Exception(t);
                        }
                    }
                }
            /// <summary>
            /// Reads a value in two steps. GetValueInfo first gets the type and byte size. An
            /// exact-size buffer is then filled by a second RegQueryValueEx call, which also sets
            /// objType. The type filter uses the type from the first query, while the conversion
            /// uses the type from the second. A false return with obj unconverted tells GetValue to
            /// fall back to defValue.
            /// </summary>
            private bool DoGetValue(string name, out object obj, out eValueType objType, eValueTypeFlag flags)
            {
            obj = null;
            objType = eValueType.NONE;
            if ((flags & eValueTypeFlag.ZEROONFAILURE) == eValueTypeFlag.ZEROONFAILURE)
                obj = GetNullValue(objType);

            uint bufferSize;
            eValueType valueType;
            // A missing value returns false here before any buffer is allocated.
            if (!GetValueInfo(name, out valueType, out bufferSize))
                return false;
            byte[] buffer = new byte[bufferSize];

            var result = DDRegistry.RegQueryValueEx(hKey, name, IntPtr.Zero, out objType, buffer, ref bufferSize);
            if (result != 0)
                throw new Win32Exception((int)result);
            if (!FilterValue(valueType, flags))
                return false;
            return GetValueObject(objType, flags, buffer, out obj);
            }

            /// <summary>
            /// Only the subkey and value counts are kept. The other outputs are required by the
            /// import signature and are discarded.
            /// </summary>
            private void GetInfoCount(out uint nSubKeys, out uint nValues)
                {
                nSubKeys = 0;
                nValues = 0;
                uint nMaximumSubKeyLength;
                uint cbMaximumClassLength;
                uint cbMaximumValueNameLength;
                uint cbMaximumValueDataLength;
                int result = DDRegistry.RegQueryInfoKey(hKey, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out nSubKeys, out nMaximumSubKeyLength, out cbMaximumClassLength, out nValues, out cbMaximumValueNameLength, out cbMaximumValueDataLength, IntPtr.Zero, IntPtr.Zero);
                if (result != 0)
                    throw new Win32Exception(result);
                }

            /// <summary>
            /// Reports the longest value name in chars and the largest value data in bytes for this
            /// key.
            /// </summary>
            private void GetInfoSize(out uint maxValueNameChars, out uint maxValueBytes)
                {
                uint nSubKeys;
                uint nMaximumSubKeyLength;
                uint cbMaximumClassLength;
                uint nValues;
                maxValueNameChars = 0;
                maxValueBytes = 0;
                int result = DDRegistry.RegQueryInfoKey(hKey, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out nSubKeys, out nMaximumSubKeyLength, out cbMaximumClassLength, out nValues, out maxValueNameChars, out maxValueBytes, IntPtr.Zero, IntPtr.Zero);
                if (result != 0)
                    throw new Win32Exception(result);
                }
            /// <summary>
            /// Retrieve the type and size of the specified value.
            /// </summary>
            private bool GetValueInfo(string name, out eValueType valueType, out uint valueSize)
                {
                // With a null data pointer and valueSize set to 0, RegQueryValueEx fills in the
                // type and the byte count needed without copying any data.
                valueSize = 0;
                int result = DDRegistry.RegQueryValueEx(hKey, name, IntPtr.Zero, out valueType, IntPtr.Zero, ref valueSize);
                if (result == ERROR_FILE_NOT_FOUND)
                    return false;
                if (result != 0)
                    throw new Win32Exception(result);
                return true;
                }
            #endregion
            #region private data
            /// <summary>
            /// The native key handle. For root keys it is the predefined value rather than a handle
            /// opened here.
            /// </summary>
            private IntPtr hKey;
            private string name;
            private bool disposed;
            /// <summary>
            /// Set only by the root-key constructor, and it keeps Dispose from calling RegCloseKey
            /// on the shared predefined handles.
            /// </summary>
            private bool isConstant;
            #endregion
            }    
        }
    }
