/*
 * Tests Windows-layer helpers directly, without the tray container: path expansion in CommonClient
 * from a configuration map, keyed SQLite storage through StorageConnection, SecureLauncher's hash
 * and signer checks against a fixed trust stub, VerifyTrust with checking turned off, the toast
 * XML built by Notification, and the TPS file writer and reader pair. Each test instance gets its
 * own temp directory, which Dispose deletes after clearing SQLite's connection pools.
 */
using System.Reflection;
using System.Security.Cryptography;
using ATStorage;
using ATTray.Win;
using GarreDex.interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using System.IO.Abstractions;
using Tests.Common;
using Xunit;

namespace Tests.WinLayer
{
    public class WinLayerTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("winlayer-").FullName;

        public void Dispose()
        {
            // Pooled connections can keep the database files open, which would make the directory
            // delete fail.
            SqliteConnection.ClearAllPools();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Each pair becomes a key under Common Client:PathExpansionMap.
        /// </summary>
        private static CommonClient Client(params (string Name, string Value)[] map) =>
            new(new ConfigurationBuilder().AddInMemoryCollection(
                map.Select(m => new KeyValuePair<string, string>("Common Client:PathExpansionMap:" + m.Name, m.Value))).Build());

        [Fact]
        public void ExpandEnvironmentVariables_ResolvesNestedEntries_KeepsUnknownToken()
        {
            // %APPDATA% expands to %ROOT%\Data, then to C:\Root\Data, even though ROOT is listed
            // second; %NOPE% has no entry and is left literal.
            var client = Client(("APPDATA", @"%ROOT%\Data"), ("ROOT", @"C:\Root"));
            Assert.Equal(@"C:\Root\Data\%NOPE%", client.ExpandEnvironmentVariables(@"%APPDATA%\%NOPE%"));
        }

        [Fact]
        public void ExpandEnvironmentVariables_SelfReferenceStopsAtPassLimit()
        {
            // Each pass replaces %LOOP% with x%LOOP%, adding one x, so ten x's and a leftover
            // token show expansion stops after ten passes.
            Assert.Equal(new string('x', 10) + "%LOOP%", Client(("LOOP", "x%LOOP%")).ExpandEnvironmentVariables("%LOOP%"));
        }

        /// <summary>
        /// Static encryption with the given key, an empty path map and empty settings.
        /// </summary>
        private StorageConnection Storage(string path, string key) =>
            new(path, key, StorageConnection.Encryption.Static, Client(), new DictionarySettings());

        /// <summary>
        /// Returns the first column of the first row; DDL and inserts also go through here, with
        /// the result ignored.
        /// </summary>
        private static object Scalar(IStorageConnection c, string sql)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            return cmd.ExecuteScalar();
        }

        [Fact]
        public void StorageConnection_StaticKey_WritesAndReadsBackAfterReopen()
        {
            var path = Path.Combine(_dir, "local.db");
            using (var c = Storage(path, "static-key"))
            {
                c.Open();
                Scalar(c, "CREATE TABLE t (v TEXT); INSERT INTO t VALUES ('kept');");
            }
            // Reopening with the same key must read back the row written before the first
            // connection was disposed.
            using (var c = Storage(path, "static-key"))
            {
                c.Open();
                Assert.Equal("kept", Scalar(c, "SELECT v FROM t"));
            }
        }

        [Fact]
        public void StorageConnection_OtherKey_DeletesFileAndCreatesNew()
        {
            var path = Path.Combine(_dir, "other.db");
            using (var c = Storage(path, "first-key"))
            {
                c.Open();
                Scalar(c, "CREATE TABLE t (v TEXT);");
            }
            using (var c = Storage(path, "second-key"))
            {
                c.Open();
                // With a different key, sqlite_master has no rows, so the earlier table is gone
                // and a new database was created.
                Assert.Equal(0L, Scalar(c, "SELECT count(*) FROM sqlite_master"));
            }
        }

        /// <summary>
        /// Cases: the accepted signer with a lowercase hash succeeds, so the hash comparison
        /// ignores case; a different hash gives INVALID_HASH; a correct uppercase hash with a
        /// Microsoft signature fails on the signer.
        /// </summary>
        [Theory]
        [InlineData(SignatureType.eCalbeVik, "lower", ValidationResult.SUCCESS)]
        [InlineData(SignatureType.eAlvovio, "wrong", ValidationResult.INVALID_HASH)]
        [InlineData(SignatureType.eMicrosoft, "upper", ValidationResult.SIGNATURE_NOT_LANVELIO)]
        public async Task SecureLauncher_ValidatesOwnSignerAndHash(SignatureType signature, string hash, ValidationResult expected)
        {
            var file = Path.Combine(_dir, "setup.exe");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
            var launcher = new SecureLauncher(new FileSystem(), new FixedVerifyTrust(signature), null, NullLogger<SecureLauncher>.Instance);
            // Maps the case label to the hash string passed to the launcher.
            var expectedHash = hash == "wrong" ? new string('0', 64) : hash == "lower" ? sha.ToLowerInvariant() : sha;
            Assert.Equal(expected, await launcher.ValidateFileAsync(file, expectedHash, CancellationToken.None));
        }

        [Fact]
        public void VerifyTrust_CheckingTurnedOff_FileIsTrusted()
        {
            var off = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Common Client:ccVerifyTrust:AlternateTrustPolicy"] = "0",
                ["INSTALLDIR"] = _dir,
            }).Build();
            // The file is never created, so a true result comes from the setting alone.
            Assert.True(new VerifyTrust(off).IsTrusted(Path.Combine(_dir, "unsigned.exe")));
        }

        [Fact]
        public void Notification_WithoutTitleOrArguments_EmptyTextAndNoLaunch()
        {
            // Only body content is added; no title and no arguments.
            var toast = System.Xml.Linq.XDocument.Parse(new ATTray.Win.Notifications.Notification().AddContent("body").NativeContent);
            // An empty title text comes first, then the body.
            Assert.Equal(new[] { "", "body" }, toast.Descendants("text").Select(t => t.Value));
            // Without arguments the toast has no launch attribute.
            Assert.Null(toast.Root.Attribute("launch"));
        }

        /// <summary>
        /// TPSFileWriter's constructor is non-public, so it is built by reflection with the file
        /// system and the main and backup streams.
        /// </summary>
        private static ITPSFileWriter Writer(Stream main, Stream bak) =>
            (ITPSFileWriter)Activator.CreateInstance(typeof(TPSFileWriter), BindingFlags.Instance | BindingFlags.NonPublic, null,
                new object[] { new FileSystem(), main, bak }, null);

        [Fact]
        public async Task TPSFile_WriteThenRead_ReplacesBackupAndFile()
        {
            // Both files start longer than the new data, so reading back exactly three bytes shows
            // the old tail was truncated.
            File.WriteAllText(Path.Combine(_dir, "s.json"), "old, longer content");
            File.WriteAllText(Path.Combine(_dir, "s.json.bak"), "old, longer content");
            using (var main = File.Open(Path.Combine(_dir, "s.json"), FileMode.Open, FileAccess.ReadWrite))
            using (var bak = File.Open(Path.Combine(_dir, "s.json.bak"), FileMode.Open, FileAccess.ReadWrite))
                await Writer(main, bak).WriteAsync(new byte[] { 7, 8, 9 }, CancellationToken.None);

            var reader = new TPSFileReader(new FileSystem());
            Assert.Equal(new byte[] { 7, 8, 9 }, await reader.ReadAsync(_dir, "s.json.bak", CancellationToken.None));
            Assert.Equal(new byte[] { 7, 8, 9 }, await reader.ReadAsync(_dir, "s.json", CancellationToken.None));
        }

        [Fact]
        public async Task TPSFile_MainWriteFails_BackupAlreadyHoldsNewData()
        {
            File.WriteAllBytes(Path.Combine(_dir, "s.json"), new byte[] { 1 });
            // The main file is opened read-only so writing to it throws NotSupportedException.
            using (var main = File.OpenRead(Path.Combine(_dir, "s.json")))
            using (var bak = File.Create(Path.Combine(_dir, "s.json.bak")))
                await Assert.ThrowsAnyAsync<NotSupportedException>(() => Writer(main, bak).WriteAsync(new byte[] { 5 }, CancellationToken.None));

            // The backup already holds the new byte, so it is written before the main file.
            Assert.Equal(new byte[] { 5 }, await new TPSFileReader(new FileSystem()).ReadAsync(_dir, "s.json.bak", CancellationToken.None));
        }
    }
}
