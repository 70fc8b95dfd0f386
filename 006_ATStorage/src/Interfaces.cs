/*
 * Declares the contract for an openable, disposable database connection that hands out
 * transactions and commands, and the factory contract that builds one.
 */
using GarreDex.interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Data;

namespace ATStorage {
	public interface IStorageConnection : IDisposable {
		void Open( bool readOnly = false );
		IDbTransaction BeginTransaction();
		IDbCommand CreateCommand();
		void Close();
	}

	public interface IConnectionFactory {
		IStorageConnection Create(
		string dbPath,
		string key,
		StorageConnection.Encryption encryption,
		ICommonClient commonCLient,
		ISystemSettings settings,
		ILogger logger = null
		);
	}
}
