/*
 * Provides a name-keyed value store on SQLite: one table called default with a row per name and
 * separate integer, text and blob columns. Impl opens the connection through a shared factory and
 * creates the table. Its typed setValue and getValue overloads forward to Primitives, which picks
 * the column from the value's TypeCode and locks the connection around each command. ImplLocal,
 * ImplGlobal and ImplGlobalReadOnly only fix the file path, the encryption mode and the read-only
 * flag, and ImplLocal also reads the product name and version from configuration.
 */
using ATStorage;
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.IO;
using GarreDex.interfaces;
using ATTray.Exceptions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace ATTray.Components.Storage
{
    static class Commands
    {
        /// <summary>
        /// Name is both UNIQUE and the primary key, so there is at most one row per name.
        /// </summary>
        public static string CreateTable = "CREATE TABLE IF NOT EXISTS \"default\"( \r\n                \"Name\" TEXT NOT NULL UNIQUE,\r\n                \"ValueInt\"  INTEGER,\r\n                \"ValueBinary\"   BLOB,\r\n                \"ValueString\"   TEXT,\r\n                PRIMARY KEY(\"Name\"))";
        /// <summary>
        /// REPLACE deletes any existing row with the same name before inserting, so writing an int
        /// clears a string or blob stored earlier under that name, e.g. setting x to 5 after "abc"
        /// leaves ValueString null.
        /// </summary>
        public static string SetInt = "REPLACE INTO \"default\"(\"Name\", \"ValueInt\") VALUES(@name, @value)";
        public static string SetString = "REPLACE INTO \"default\"(\"Name\", \"ValueString\") VALUES(@name, @value)";
        public static string SetBinary = "REPLACE INTO \"default\"(\"Name\", \"ValueBinary\") VALUES(@name, @value)";
        /// <summary>
        /// Each read returns only the column for the requested kind, so a value written as a string
        /// and read as an int comes back as SQL NULL and yields the default.
        /// </summary>
        public static string GetInt = "SELECT ValueInt FROM \"default\" WHERE \"Name\" = @name";
        public static string GetString = "SELECT ValueString FROM \"default\" WHERE \"Name\" = @name";
        public static string GetBinary = "SELECT ValueBinary FROM \"default\" WHERE \"Name\" = @name";
        public static string Delete = "DELETE FROM \"default\" WHERE \"Name\" = @name";
    };

    static class Primitives
    {
        /// <summary>
        /// Creates the folder when it is missing, then returns the folder joined with local.db.
        /// </summary>
        public static string GetPathLocal(string folder)
        {
            if (!Directory.Exists(folder)) {
                Directory.CreateDirectory(folder);
            }
            return Path.Combine(folder ?? "", "local.db");
        }
        public static string GetPathGlobal(string folder)
        {
            // Does not create the folder; a null folder gives the bare file name global.db,
            // relative to the current directory.
            return Path.Combine(folder ?? "", "global.db");
        }

        public static void createTable(IStorageConnection con)
        {
            // Every primitive locks on the connection object, so calls through Primitives run one
            // command at a time per connection.
            lock (con)
            {
                using IDbCommand dbCommand = con.CreateCommand();
                dbCommand.CommandText = Commands.CreateTable;
                dbCommand.ExecuteNonQuery();
            }
        }

        public static bool deleteValue(IStorageConnection con, string key, ILogger logger)
        {
            lock (con)
            {
                try
                {
                    using IDbCommand dbCommand = con.CreateCommand();
                    dbCommand.CommandText = Commands.Delete;
                    dbCommand.AddParam("@name", key);
                    dbCommand.ExecuteNonQuery();
                    return true;
                }
                catch (SqliteException ex)
                {
                    logger?.LogError(ex, "Failed in deleteValue()!");
                    return false;
                }
            }
        }

        /// <summary>
        /// Dispatch uses the runtime type of value, not t; a null value throws
        /// NullReferenceException at GetType, which the filter below does not catch.
        /// </summary>
        public static bool setValue<t>(IStorageConnection con, string key, t value, ILogger logger)
        {
            lock (con)
            {
                try
                {
                    using IDbCommand dbCommand = con.CreateCommand();
                    switch (Type.GetTypeCode(value.GetType()))
                    {
                        // Booleans, all integer widths, the floating types and decimal all go to
                        // the ValueInt column.
                        case TypeCode.Boolean:
                        case TypeCode.SByte:
                        case TypeCode.Byte:
                        case TypeCode.Int16:
                        case TypeCode.UInt16:
                        case TypeCode.Int32:
                        case TypeCode.UInt32:
                        case TypeCode.Int64:
                        case TypeCode.UInt64:
                        case TypeCode.Single:
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            dbCommand.CommandText = Commands.SetInt;
                            break;
                        case TypeCode.String:
                            dbCommand.CommandText = Commands.SetString;
                            break;
                        // A TypeCode not listed here, such as DateTime or Char, leaves CommandText
                        // empty, and executing it throws InvalidOperationException, caught below.
                        case TypeCode.Object:
                            // Object covers arrays and other reference types, e.g. a byte[] is
                            // stored in ValueBinary.
                            dbCommand.CommandText = Commands.SetBinary;
                            break;
                    }
                    dbCommand.AddParam("@name", key);
                    dbCommand.AddParam("@value", value);
                    dbCommand.ExecuteNonQuery();
                    return true;
                }
                catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException)
                {
                    logger?.LogError(ex, "Failed in setValue()!");
                    return false;
                }
            }
        }
        public static bool getValue<t>(IStorageConnection con, string key, ref t value, t defv, ILogger logger)
        {
            lock (con)
            {
                try
                {
                    using IDbCommand dbCommand = con.CreateCommand();
                    // A non-null incoming value fixes the column by its runtime type, so
                    // getValue<object> called with a boxed int reads ValueInt; a null value falls
                    // back to t, and object then means the blob column. An enum reports the
                    // TypeCode of its underlying integer, so enums read ValueInt.
                    Type type = (value == null) ? typeof(t) : value.GetType();
                    switch (Type.GetTypeCode(type))
                    {
                        case TypeCode.Boolean:
                        case TypeCode.SByte:
                        case TypeCode.Byte:
                        case TypeCode.Int16:
                        case TypeCode.UInt16:
                        case TypeCode.Int32:
                        case TypeCode.UInt32:
                        case TypeCode.Int64:
                        case TypeCode.UInt64:
                        case TypeCode.Single:
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            dbCommand.CommandText = Commands.GetInt;
                            break;
                        case TypeCode.String:
                            dbCommand.CommandText = Commands.GetString;
                            break;
                        case TypeCode.Object:
                            dbCommand.CommandText = Commands.GetBinary;
                            break;
                    }
                    dbCommand.AddParam("@name", key);

                    var o = dbCommand.ExecuteScalar();
                    // A missing row gives null and a row whose column is SQL NULL gives DBNull;
                    // either way the default is returned.
                    if (o == null || o is DBNull)
                    {
                        value = defv;
                        return false;
                    }
                    if (type.IsEnum)
                    {
                        // Enums are built from the stored integer with Enum.ToObject, because
                        // Convert.ChangeType does not produce enum values.
                        value = (t)Enum.ToObject(type, o);
                    }
                    else
                    {
                        // SQLite returns integers as long, so an int target goes through
                        // Convert.ChangeType, e.g. 42L becomes 42 and 1L read as bool becomes
                        // true; a value too large for the target throws OverflowException, which
                        // is not caught here.
                        value = (t)(type.IsInstanceOfType(o) ? o : Convert.ChangeType(o, type));
                    }
                    return true;
                }
                catch (SqliteException ex)
                {
                    // To the caller a SQLite failure looks the same as a missing value: false and
                    // the default.
                    logger?.LogError(ex, "Failed in getValue()!");
                    value = defv;
                    return false;
                }
            }
        }
    };

    public class Impl : IStorage
    {
        public Impl(
            string source,
            ICommonClient commonClient,
            ISystemSettings settings,
            StorageConnection.Encryption encryption,
            bool readOnly = false,
            ILogger logger = null
        )
        {
            _logger = logger;
            _path = source;
            try
            {
                // The connection uses the class's password constant and the encryption mode the
                // subclass passes in.
                _dbConnection = ConnectionFactory.Create(source, LegacyPassword, encryption, commonClient, settings, logger);
                _dbConnection.Open(readOnly);
                // The table is created on every open, so a new file can be used at once.
                Primitives.createTable(_dbConnection);
            }
            catch (SqliteException ex)
            {
                _logger?.LogError(ex, "Open DB Connection at {source} failed", source);
                // Disposes the half-opened connection before rethrowing; only SqliteException
                // takes this path.
                _dbConnection?.Dispose();
                throw;
            }
        }

        public bool setValue(string name, int value)
        {
            return Primitives.setValue<int>(_dbConnection, name, value, _logger);
        }

        public bool setValue(string name, long value)
        {
            return Primitives.setValue<long>(_dbConnection, name, value, _logger);
        }

        public bool setValue(string name, string value)
        {
            return Primitives.setValue<string>(_dbConnection, name, value, _logger);
        }

        public bool setValue(string name, object value)
        {
            return Primitives.setValue<object>(_dbConnection, name, value, _logger);
        }

        public bool getValue(string name, ref int value, int defv)
        {
            return Primitives.getValue<int>(_dbConnection, name, ref value, defv, _logger);
        }

        /// <summary>
        /// Lets an int default be used for a long value; the default widens to long.
        /// </summary>
        public bool getValue(string name, ref long value, int defv)
        {
            return Primitives.getValue<long>(_dbConnection, name, ref value, defv, _logger);
        }

        public bool getValue(string name, ref long value, long defv)
        {
            return Primitives.getValue<long>(_dbConnection, name, ref value, defv, _logger);
        }

        public bool getValue(string name, ref string value, string defv)
        {
            return Primitives.getValue<string>(_dbConnection, name, ref value, defv, _logger);
        }

        public bool getValue(string name, ref object value, object defv)
        {
            return Primitives.getValue<object>(_dbConnection, name, ref value, defv, _logger);
        }

        public bool deleteValue(string name)
        {
            return Primitives.deleteValue(_dbConnection, name, logger: _logger);
        }

        public T getValue<T>(string name)
        {
            var temp = default(T);

            // A missing name, a NULL column and a SQLite failure all raise ValueNotFoundException
            // here.
            if (!Primitives.getValue<T>(_dbConnection, name, ref temp, default(T), _logger)) {
                throw new ATTray.Exceptions.ValueNotFoundException($"Value {name} not found in {this.GetType().Name} storage");
            }
            return temp;
        }

        /// <summary>
        /// Pairs a found flag with the value, which is the default of T when nothing is found.
        /// </summary>
        public (bool, T) tryGetValue<T>(string name)
        {
            var temp = default(T);
            var defv = default(T);

            if (!Primitives.getValue<T>(_dbConnection, name, ref temp, defv, _logger))
            {
                return (false, defv);
            }
            return (true, temp);
        }

        /// <summary>
        /// Returns defv for a missing name, a NULL column or a SQLite failure.
        /// </summary>
        public T tryGetValue<T>(string name, T defv)
        {
            var temp = default(T);

            if (!Primitives.getValue<T>(_dbConnection, name, ref temp, defv, _logger))
            {
                return defv;
            }
            return temp;
        }

        public bool setValue<T>(string name, T value)
        {
            return Primitives.setValue<T>(_dbConnection, name, value, _logger);
        }


        // just for windows temporary specific settings for dev and public
        public bool deleteStorage()
        {
            var retval = true;
            try
            {
                // The connection is closed before the file is deleted; afterwards this instance
                // holds a closed connection.
                _dbConnection.Close();
                System.IO.File.Delete(_path);
            }
            catch (Exception ex)
            {
                retval = false;
                _logger?.LogError("Failed deleting settings file : {ex.Message}", ex.Message);
            }


            return retval;
        }

        public void Dispose()
        {
            _dbConnection.Close();
            _dbConnection.Dispose();
            GC.SuppressFinalize(this);
        }

        private static readonly IConnectionFactory ConnectionFactory = new ATStorage.ConnectionFactory();

        /// <summary>
        /// Opened once in the constructor and closed by deleteStorage or Dispose.
        /// </summary>
        private readonly IStorageConnection _dbConnection;

        private const string LegacyPassword = "LEGACY_DB_PASSWORD_PLACEHOLDER";

        private readonly string _path;

        protected readonly ILogger _logger;
    };

    /// <summary>
    /// Per-user store in the user data folder, opened with the static key. The directory is created
    /// if missing.
    /// </summary>
    public class ImplLocal : Impl, ILocalStorage
    {
        /// <summary>
        /// Stored as local.db in the user data folder, which GetPathLocal creates first.
        /// </summary>
        public ImplLocal(
            ICommonClient commonClient,
            ISystemSettings settings,
            IConfiguration configuration,
            ILogger<ImplLocal> logger = null
        ): base (Primitives.GetPathLocal(commonClient?.UserAppDataFolder), commonClient, settings, ATStorage.StorageConnection.Encryption.Static, logger: logger)
        {
            _configuration = configuration;
        }

        private readonly IConfiguration _configuration;

        /// <summary>
        /// Both configuration reads return null when the key is absent.
        /// </summary>
        public string SystemProductName => _configuration["PRODUCTNAME"];

        public string GetAppVersion() => _configuration["PRODUCTVERSION"];

        /// <summary>
        /// The UI culture of the calling thread, e.g. en-US.
        /// </summary>
        public string LocaleName => System.Globalization.CultureInfo.CurrentUICulture.Name;
    }
    public class ImplGlobal: Impl, IGlobalStorage
    {
        /// <summary>
        /// Uses machine-level encryption on global.db in the application data folder, which is not
        /// created here.
        /// </summary>
        public ImplGlobal(
            ICommonClient commonClient,
            ISystemSettings settings,
            ILogger<ImplGlobal> logger = null
        ) : base (Primitives.GetPathGlobal(commonClient?.ApplicationDataFolder), commonClient, settings, ATStorage.StorageConnection.Encryption.Machine, logger: logger)
        {
        }
    }
    public class ImplGlobalReadOnly : Impl, IGlobalStorage
    {
        /// <summary>
        /// Same file and encryption as ImplGlobal, but the connection is opened with the read-only
        /// flag.
        /// </summary>
        public ImplGlobalReadOnly(
            ICommonClient commonClient,
            ISystemSettings settings,
            ILogger<ImplGlobalReadOnly> logger = null
        ) : base(Primitives.GetPathGlobal(commonClient?.ApplicationDataFolder), commonClient, settings,  ATStorage.StorageConnection.Encryption.Machine, readOnly: true, logger: logger)
        {
        }
    }
};
