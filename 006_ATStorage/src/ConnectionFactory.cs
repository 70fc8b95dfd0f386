/*
 * Creates storage connections by passing every argument unchanged to the StorageConnection
 * constructor, so callers can obtain connections through an interface.
 */
using GarreDex.interfaces;
using Microsoft.Extensions.Logging;

namespace ATStorage {
	public class ConnectionFactory : IConnectionFactory {
		public IStorageConnection Create( string dbPath, string key, StorageConnection.Encryption encryption, ICommonClient commonClient, ISystemSettings settings, ILogger logger = null ) {
			return new StorageConnection( dbPath, key, encryption, commonClient, settings, logger );
		}
	}
}
