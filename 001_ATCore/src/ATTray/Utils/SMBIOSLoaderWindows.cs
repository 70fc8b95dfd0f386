/*
 * Walks raw SMBIOS data obtained from a firmware wrapper, uses one table parser to read each
 * structure in turn, and keeps clones of the first system-information and chassis structures,
 * keyed by type byte. UUID and string lookups then read from these stored clones, so
 * LoadSMBIOSWindows must succeed before they can return data. The parser object is reused for
 * every structure, so cloning before storing is what stops the next Parse call from overwriting a
 * kept table.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ATTray.Utils
{
    public sealed class SMBIOSLoaderWindows : ISMBIOSLoaderWindows
    {
        private readonly ILogger<SMBIOSLoaderWindows> _logger;
        /// <summary>
        /// Holds at most one table per type byte, and only types 1 and 3 are ever added.
        /// </summary>
        private Dictionary<byte, ISMBIOSTableWindows> _myBiosTables; //  SMBIOSTable

        public SMBIOSLoaderWindows(ILogger<SMBIOSLoaderWindows>? logger = null)
        {
            _logger = logger!;
            _myBiosTables = new Dictionary<byte, ISMBIOSTableWindows>();
        }

        [DllImport("api-ms-win-core-sysinfo-l1-2-0.dll")]
        internal static extern uint GetSystemFirmwareTable(uint FirmwareTableProviderSignature, uint FimrwareTableID, IntPtr pFirmwareTableBuffer, uint BufferSize);

        public bool LoadSMBIOSWindows(ISystemFirmwareWrapperWindows system_firmware, ISMBIOSTableWindows table_parser)
        {
            // Cleared first. A failure before parsing leaves the dictionary empty, while a parse
            // error partway through leaves the tables stored up to that point.
            _myBiosTables.Clear();

            if (table_parser == null || system_firmware == null)
            {
                _logger?.LogError("Table parser is null");
                return false;
            }

            byte[] byteBiosRawData = null;
            if (!system_firmware.GetRawSMBIOSWindows(out byteBiosRawData))
            {
                _logger?.LogError("Unable to retrieve raw SMBIOS");
                return false;
            }

            // Parsing starts just past the firmware wrapper's header; each Parse returns the
            // offset of the next structure, and the loop ends once that offset reaches the buffer
            // length.
            int next_buffer_start = SystemFirmwareWrapperWindows.HEADER_SIZE; // skip RawSMBIOSData Struct header
            while (next_buffer_start < byteBiosRawData.Length)
            {
                next_buffer_start = table_parser.Parse(byteBiosRawData, next_buffer_start);// Parse a single BIOS block
                if (-1 == next_buffer_start)
                {
                    _logger?.LogError("Error parsing BIOS");
                    return false;
                }

                if (SMBIOSTableWindows.SYSINFO_TABLE == table_parser.Type() ||
                    SMBIOSTableWindows.CHASSIS_TABLE == table_parser.Type())
                {
                    // need only 'system information' table and 'chassis information' table
                    if ( _myBiosTables.ContainsKey(table_parser.Type()) )
                    {
                        _logger?.LogInformation($"BIOS contains multipe {table_parser.Type()} tables");
                        continue;
                    }

                    ISMBIOSTableWindows? newTable = table_parser.Clone();
                    if( newTable == null )
                    {
                        _logger?.LogError($"Unable to clone {table_parser.Type()}.");
                        continue;
                    }

                    _myBiosTables.Add(table_parser.Type(), newTable);
                }
            }
            return true;
        }

        public bool GetSystemUUIDWindows(out byte[] byteString)
        {
            byteString = null;

            if( ! _myBiosTables.ContainsKey(SMBIOSTableWindows.SYSINFO_TABLE) )
            {
                _logger?.LogError("No SYSTEM BIOS table");
                return false;
            }

            // Returns false with a null output when type 1 was not loaded; otherwise the stored
            // table does the UUID extraction.
            return _myBiosTables[SMBIOSTableWindows.SYSINFO_TABLE].GetUUIDWindows(out byteString);
        }

        /// <summary>
        /// header_offset is a byte position inside the stored structure's formatted area, such as
        /// SYSINFO_SERIALNO (7), whose byte holds a string index.
        /// </summary>
        public bool GetBIOSStringWindows(byte TableType, int header_offset, out byte[] byteString)
        {
            byteString = null;

            if( !_myBiosTables.ContainsKey(TableType) )
            {
                _logger?.LogError($"No BIOS table for {TableType}");
                return false;
            }

            return _myBiosTables[TableType].GetStringAtOffset(header_offset, out byteString);
        }
    }
}
