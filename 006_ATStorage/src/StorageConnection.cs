/*
 * Opens a SQLite database file whose password is either a fixed key or a random GUID string. That
 * GUID string is encrypted through a data protection service and saved beside the database under a
 * hashed file name. The constructor checks its inputs and creates a named global mutex derived
 * from the database file name. Open holds that mutex while it finds or creates the password and
 * opens the connection. When an existing database has no readable key file, Open also rekeys the
 * database from the fixed key to a new one. If opening in writable mode fails with one of the
 * listed corruption codes, the file is deleted and opening is tried once more.
 */
using GarreDex.interfaces;
using ElnoVan;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Abstractions;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace ATStorage {
	public class StorageConnection : IStorageConnection {
		/// <summary>
		/// Static uses the constructor's password; User and Machine generate a per-database
		/// password protected for the current user or the local machine.
		/// </summary>
		public enum Encryption {
			Static,
			User,
			Machine
		}

		/// <summary>
		/// Protected and static, so it is shared by all instances and replaceable by derived
		/// classes; every file check, read, write and delete goes through it.
		/// </summary>
		protected static IFileSystem FileSystem = new FileSystem();

		#region Protected Members

		protected string _dbPath;
		protected string _staticPassword;
		protected readonly ILogger _logger;
		protected readonly ICommonClient _commonClient;
		protected readonly ISystemSettings _settings;
		/// <summary>
		/// Created once and reused: each open only replaces its connection string, so commands and
		/// transactions act on whatever was opened last.
		/// </summary>
		protected IDbConnection _connection = new SqliteConnection();
		/// <summary>
		/// Serializes opening across processes for databases that share a file name, since the
		/// mutex name uses only the file name, not the full path.
		/// </summary>
		private readonly Mutex _openMutex;

		/// <summary>
		/// Null only for Encryption.Static; when set, OpenInternal uses key files instead of the
		/// static password.
		/// </summary>
		protected IDataProtection _dataProtection;

		#endregion

		#region Public

		public StorageConnection( string dbPath, string password, Encryption encryption, ICommonClient commonClient, ISystemSettings settings, ILogger logger = null ) {
			_dbPath = dbPath;
			_staticPassword = password;
			_commonClient = commonClient;
			_settings = settings;
			_logger = logger;

			if ( String.IsNullOrEmpty( dbPath ) ) {
				throw new ArgumentException( "dbPath cannot be empty!" );
			}
			if ( commonClient == null ) {
				throw new ArgumentException( "commonClient cannot be null!" );
			}
			if ( settings == null ) {
				throw new ArgumentException( "settings cannot be null" );
			}

			if ( encryption != Encryption.Static ) {
				_dataProtection = new DataProtection( encryption == Encryption.User ? IDataProtection.ProtectionScope.CurrentUser : IDataProtection.ProtectionScope.LocalMachine, null );
			}
			// https://learn.microsoft.com/en-us/dotnet/core/compatibility/3.0/threading-asynclocal-mutex
			if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) ) {
				// Grants the world SID full control so processes running under other accounts can
				// open the same global mutex.
				var cpxSecurity = new MutexSecurity();
				cpxSecurity.AddAccessRule( new MutexAccessRule( new SecurityIdentifier( WellKnownSidType.WorldSid, null ), MutexRights.FullControl, AccessControlType.Allow ) );
				// The discarded out value ignores whether the mutex already existed; an existing
				// one is simply shared.
				_openMutex = MutexAcl.Create( false, "Global\\OPEN_" + Path.GetFileName( dbPath ) + "_{24E29EAF-7ED9-443E-BB3F-7D273DD47DB0}", out _, cpxSecurity );
			} else {
				_openMutex = new Mutex( false, "Global\\OPEN_" + Path.GetFileName( dbPath ) + "_{24E29EAF-7ED9-443E-BB3F-7D273DD47DB0}" );
			}
		}

		public void Open( bool readOnly = false ) {
			try {
				// The lock covers password lookup, key-file writing and any delete-and-retry, so
				// two openers do not write different key files for one database.
				_openMutex.WaitOne();
				OpenInternal( readOnly );
			} finally {
				_openMutex.ReleaseMutex();
			}
		}

		protected void OpenInternal( bool readOnly ) {
			var rekey = false;
			string password;
			// Static mode uses the given password. An existing file uses its stored key, or gets a
			// new key plus rekey if none can be read. A new file gets a fresh key directly.
			if ( _dataProtection == null ) {
				password = _staticPassword;
			} else if ( FileSystem.File.Exists( _dbPath ) ) {
				password = GetDBPassword();
				if ( string.IsNullOrEmpty( password ) ) {
					password = SetDBPassword();
					rekey = true;
				}
			} else {
				password = SetDBPassword();
			}

			// False means the corrupt file was deleted; the retry creates a new database under the
			// chosen password, so no rekey is needed.
			if ( Open( password, rekey, readOnly ) == false ) {
				Open( password, false, readOnly );
			}
		}

		protected bool Open( string password, bool rekey, bool readOnly ) {
			var connectionStringBuilder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder {
				DataSource = _dbPath
			};
			if ( readOnly ) {
				connectionStringBuilder.Mode = SqliteOpenMode.ReadOnly;
			}

			// A null or empty password leaves the Password keyword unset. When rekeying, the file
			// is first opened with the static password.
			if ( password?.Length > 0 ) {
				connectionStringBuilder.Password = rekey ? _staticPassword : password;
			}
			_connection.ConnectionString = connectionStringBuilder.ConnectionString;

			try {
				_connection.Open();
				if ( rekey ) {
					using ( var command = CreateCommand() ) {
						command.CommandText = "SELECT quote($newPassword);";
						command.AddParam( "$newPassword", password );
						var quotedNewPassword = (string)command.ExecuteScalar();

						command.CommandText = "PRAGMA rekey = " + quotedNewPassword;
						command.ExecuteNonQuery();
					}
				}
				return true;
			} catch ( SqliteException e ) {
				var sqliteErrorCodes = new List<int> { 11, 14, 26 };    // It is the corrupted database: https://www.sqlite.org/rescue.html
				_logger?.LogError( "OpenConnection() failed: {e}!", e );
				// Only writable opens delete a corrupt file; read-only opens and all other errors
				// rethrow.
				if ( sqliteErrorCodes.Contains( e.SqliteErrorCode ) && !readOnly ) {
					_logger?.LogWarning( "Delete the corrupted file {_dbPath} and retry ...", _dbPath );
					FileSystem.File.Delete( _dbPath );
					return false;
				}
				throw;
			}
		}

		protected string GetDBPassword() {
			// The key file sits in the database's own directory.
			var fileName = GetDbPassFileName( _dbPath, _commonClient.ApplicationDataFolder, _commonClient );
			var path = Path.Combine( Path.GetDirectoryName( _dbPath ), fileName );
			if ( !FileSystem.File.Exists( path ) ) {
				return string.Empty;
			}

			var encryptedBytes = FileSystem.File.ReadAllBytes( path );
			try {
				return Encoding.UTF8.GetString( _dataProtection.Unprotect( encryptedBytes ) );
			} catch ( Exception x ) {
				_logger?.LogError( "Decryption failed: {x.Message}", x.Message );
				FileSystem.File.Delete( path );
				return string.Empty;
			}
		}

		protected string SetDBPassword() {
			var fileName = GetDbPassFileName( _dbPath, _commonClient.ApplicationDataFolder, _commonClient );
			var path = Path.Combine( Path.GetDirectoryName( _dbPath ), fileName );
			// A new GUID string becomes the password; only its protected bytes are stored,
			// overwriting any existing key file.
			var password = _commonClient.CreateGuid().ToString();
			var encrypted = _dataProtection.Protect( Encoding.UTF8.GetBytes( password.ToCharArray() ) );
			FileSystem.File.WriteAllBytes( path, encrypted );
			return password;
		}

		public static string GetDbPassFileName( string dbPath, string applicationDataFolder, ICommonClient commonClient ) {
			// The application data folder prefix is swapped for a fixed literal before hashing, so
			// paths that differ only in that folder produce the same key file name.
			var indriverPath = dbPath.Replace( applicationDataFolder, @"C:\ProgramData\Selsarex\{babc3057-7f67-432b-9aa4-1b4e869d7347}\NAT_1.3.0.660" );
			return commonClient.Hash( indriverPath );
		}

		public IDbTransaction BeginTransaction() {
			// Returns a usable transaction only after Open has succeeded.
			return _connection?.BeginTransaction();
		}

		public IDbCommand CreateCommand() {
			return _connection?.CreateCommand();
		}

		/// <summary>
		/// Disposes both the connection and the mutex, so the instance cannot be opened again.
		/// </summary>
		public void Dispose() {
			_connection?.Dispose();
			_openMutex?.Dispose();
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Keeps the connection object and the mutex, so Open can be called again.
		/// </summary>
		public void Close() {
			_connection?.Close();
		}

		#endregion
	}


	public static class DBCommandExtension {
		public static void AddParam( this IDbCommand command, string name, object value ) {
			var p = command.CreateParameter();
			p.ParameterName = name;
			// Null values become DBNull so the provider sends SQL NULL.
			p.Value = value ?? DBNull.Value;
			command.Parameters.Add( p );
		}
	}
}
