/*
 * Parses one SMBIOS structure from a raw buffer: a formatted area whose length is the byte after
 * the type, followed by null-terminated strings that end with a double null. It keeps the
 * formatted bytes and the strings; string fields in the formatted area hold 1-based indexes into
 * the string list, and GetStringAtOffset resolves them. Parse resets all state on every call, so
 * one instance can walk a whole buffer, and Clone copies the current result out.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ATTray.Utils
{
    internal class SMBIOSTableWindows : ISMBIOSTableWindows
    {
        /// <summary>
        /// Structure type bytes, followed by offsets within the formatted area whose byte is an
        /// index into the string list.
        /// </summary>
        public static byte SYSINFO_TABLE { get { return 0x1; } }
        public static byte CHASSIS_TABLE { get { return 0x3; } }

        public static int SYSINFO_MAKER { get { return 0x4; } }
        public static int SYSINFO_MODEL { get { return 0x5; } }

        public static int SYSINFO_SERIALNO { get { return 0x7; } }

        public static int CHASSIS_MAKER { get { return 0x4; } }
        public static int CHASSIS_MODEL { get { return 0x6; } }

        public static int CHASSIS_SERIALNO { get { return 0x7; } }

        private byte[]? _myTblHeader;
        private byte[][]? _myByteStrings;
        private readonly ILogger _logger;
        private byte _myType;

        public byte Type()
        {
            return _myType;
        }

        /// <summary>
        /// Offsets below 4 hold the type, length and handle bytes, so they can never be string
        /// fields.
        /// </summary>
        private int _mIN_STRING_OFFSET = 0x4;

        public SMBIOSTableWindows(ILogger? logger = null)
        {
            _logger = logger!;
            _myType = 0;
            _myTblHeader = null;
            _myByteStrings = null;
        }

        /// <summary>
        /// The header bytes are copied. The outer string array is new, but its inner arrays are
        /// shared with the source; Parse replaces those arrays rather than editing them, so a later
        /// Parse on the source leaves the clone unchanged. A null or empty source array stays null
        /// in the clone.
        /// </summary>
        public ISMBIOSTableWindows? Clone()
        {
            try
            {
                SMBIOSTableWindows sourceObject = new SMBIOSTableWindows(_logger);
                sourceObject._myType = _myType;

                if(_myTblHeader != null && _myTblHeader.Length > 0)
                {
                    sourceObject._myTblHeader = new byte[_myTblHeader.Length];
                    Array.Copy(_myTblHeader, sourceObject._myTblHeader, _myTblHeader.Length);
                }

                if(_myByteStrings != null && _myByteStrings.Length > 0)
                {
                    sourceObject._myByteStrings = new byte[_myByteStrings.Length][];
                    Array.Copy(_myByteStrings, sourceObject._myByteStrings, _myByteStrings.Length);
                }

                return sourceObject;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in clone()!");
            }

            return null;
        }

        /// <summary>
        /// Returns the offset just past this structure's double null, or -1. For example, a 4-byte
        /// header at offset 8 followed by "AB\0C\0\0" at 12 stores "AB" and "C" and returns 18. An
        /// empty string set "\0\0" stores no strings and returns the header end plus 2.
        /// </summary>
        public int Parse(byte[] rawSMBIOS, int idx_tbl_start)
        {
            int nextOffset = -1;
            _myTblHeader = null;
            _myByteStrings = null;
            _myType = 0;

            try
            {
                // At least the type and length bytes must exist after idx_tbl_start.
                if(rawSMBIOS == null || idx_tbl_start + 1 >= rawSMBIOS.Length)
                {
                    _logger?.LogError("Invalid parameter");
                    return nextOffset;
                }

                _myType = rawSMBIOS[idx_tbl_start];
                byte header_len = rawSMBIOS[idx_tbl_start + 1];

                // The formatted area must end before the buffer does, so at least one byte of the
                // string set remains.
                if(header_len + idx_tbl_start >= rawSMBIOS.Length)
                {
                    _logger?.LogError("Raw SMBIOS data size mismatch");
                    return nextOffset;
                }

                // Grab TableHeader
                _myTblHeader = new byte[header_len];
                Array.Copy(rawSMBIOS, idx_tbl_start, _myTblHeader, 0, header_len);

                var byteStringList = new List<byte[]>();

                int end_of_header = idx_tbl_start + header_len;
                int idx_string_start = end_of_header;
                bool end_of_table = false;

                // If no null byte is found after the header, nextOffset stays -1 and the caller
                // treats the buffer as malformed.
                for (int i = end_of_header; i < rawSMBIOS.Length && !end_of_table; i++)
                {
                    if (rawSMBIOS[i] == 0)
                    {
                        int idx_check = i + 1;
                        // A null at the very end of the buffer also counts as the end of the
                        // table, which gives a next offset past the length and ends the loader's
                        // loop.
                        if (idx_check >= rawSMBIOS.Length || rawSMBIOS[idx_check] == 0)
                        {
                            end_of_table = true;
                            nextOffset = idx_check + 1;
                        }

                        // A zero length appears only at the second null of the terminator, so that
                        // empty entry is never added.
                        int str_len = i - idx_string_start;
                        if (str_len > 0)
                        {
                            byte[] cur_string = new byte[str_len];
                            Array.Copy(rawSMBIOS, idx_string_start, cur_string, 0, str_len);
                            byteStringList.Add(cur_string);
                            idx_string_start = i + 1;
                        }
                    }
                }

                if (byteStringList.Count > 0)
                {
                    _myByteStrings = byteStringList.ToArray();
                }

                return nextOffset;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in Parse()!");
            }

            return -1;
        }

        /// <summary>
        /// Valid offsets run from 4 up to, but not including, the header length. The byte at that
        /// offset is a 1-based string index, and 0 means the field has no string, which returns
        /// false. For example, header[7] = 2 selects the second string.
        /// </summary>
        public bool GetStringAtOffset(int header_offset, out byte[]? byteString)
        {
            byteString = null;
            if (_myTblHeader == null ||
                header_offset >= _myTblHeader.Length ||
                header_offset < _mIN_STRING_OFFSET ||
                _myByteStrings == null)
            {
                _logger?.LogError("Invalid table header");
                return false;
            }

            byte str_index = _myTblHeader![header_offset];
            if (str_index < 1 ||
                str_index > _myByteStrings.Length)
            {
                _logger?.LogError("Invalid header index");
                return false;
            }

            byteString = _myByteStrings[str_index - 1];
            return true;
        }

        public bool GetUUIDWindows(out byte[]? byteUUID)
        {
            byteUUID = null;

            if (_myType != SMBIOSTableWindows.SYSINFO_TABLE) { return false; }
            if (_myTblHeader == null) { return false; }
            // The UUID takes 16 bytes starting at offset 8, so the formatted area must be at least
            // 24 bytes long. The bytes are copied as stored, without reordering.
            if (_myTblHeader.Length < 24) { return false; }

            try
            {
                byteUUID = new byte[sizeof(ulong) * 2];
                Array.Copy(_myTblHeader, 0x8, byteUUID!, 0, sizeof(ulong) * 2);
                return true;
            }
            catch (OutOfMemoryException ex)
            {
                _logger?.LogError(ex, "Error in GetUUIDWindows()!");
            }

            return false;
        }
    }
}
