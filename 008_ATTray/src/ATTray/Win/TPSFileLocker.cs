/*
 * Holds a data file and its .bak copy open while a writer uses them, so the backup can restore the
 * data on the next lock. LockAsync deletes the main file and either restores it from the backup or
 * creates a one-byte backup. It restricts the backup's permissions, opens the backup exclusively
 * and the main file for shared reading, and hands both streams to a TPSFileWriter exposed through
 * Writer. Unlock, also reached through Dispose, closes both streams and clears the writer and
 * names so the locker can lock again.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using System.Security.AccessControl;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using GarreDex.interfaces;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.Versioning;
using System.IO.Abstractions;

namespace ATTray.Win
{
    public class TPSFileLocker : ITPSFileLocker, ITPSLockedFile, IDisposable
    {
        private IFileSystem _fileSystem;

        /// <summary>
        /// This is the main file handle. It is non-null exactly while a lock is held, and LockAsync
        /// and Unlock use it as the locked flag.
        /// </summary>
        private Stream WriteStream { get; set; }
        /// <summary>
        /// The backup file handle is opened with FileShare.None, so no other handle can open the
        /// .bak while the lock is held.
        /// </summary>
        private Stream TrustedWriteStream { get; set; }
        public string Folder { get; private set; }
        public string FileName { get; private set; }

        public TPSFileLocker(IFileSystem fileSystem)
        {
            if (fileSystem == null)
                throw new ArgumentNullException("fileSystem", "TPSFileLocker constructor: invalid argument: \"fileSystem\" is null");

            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Writer is set only after both files are open. It is null before the first lock and again
        /// after Unlock.
        /// </summary>
        public ITPSFileWriter Writer { get; private set; }

        #region ITPSLockedFile
        public void Dispose()
        {
            Unlock();
        }
        #endregion

        /// <summary>
        /// Removes the explicit rules and adds a fixed set: full control for the current account and
        /// local system, and read for users and authenticated users. Administrators get listing,
        /// attribute and permission reads plus delete, but no write.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private void RestrictFileWriteToCurrentAccountOnly(string path)
        {
            FileSecurity fileSecurity = _fileSystem.File.GetAccessControl(path);

            // Remove all existing access rules and replace them with hard-coded default ones:
            foreach (AuthorizationRule authRule in fileSecurity.GetAccessRules(true, true, typeof(NTAccount)))
            {
                if (authRule is FileSystemAccessRule)
                {
                    fileSecurity.RemoveAccessRule(authRule as FileSystemAccessRule);
                }
            }

            // Add full control to the current account and system, read access to users, limited access to administrators
            SecurityIdentifier self = WindowsIdentity.GetCurrent().User;
            SecurityIdentifier users = new SecurityIdentifier(
                WellKnownSidType.BuiltinUsersSid, null);
            // domainUsers holds the authenticated-users SID and adminGroup the local system SID.
            // The rules below grant by these SIDs, not by the variable names.
            SecurityIdentifier domainUsers = new SecurityIdentifier(
                WellKnownSidType.AuthenticatedUserSid, null);
            SecurityIdentifier adminGroup = new SecurityIdentifier(
                WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier adminGroups = new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid, null);

            fileSecurity.AddAccessRule(new FileSystemAccessRule(
                self,
                FileSystemRights.FullControl,
                InheritanceFlags.None,
                PropagationFlags.None,
                AccessControlType.Allow));
            fileSecurity.AddAccessRule(new FileSystemAccessRule(
                domainUsers,
                FileSystemRights.Read,
                AccessControlType.Allow));
            fileSecurity.AddAccessRule(new FileSystemAccessRule(
                users,
                FileSystemRights.Read,
                AccessControlType.Allow));
            fileSecurity.AddAccessRule(new FileSystemAccessRule(
                adminGroup,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            fileSecurity.AddAccessRule(new FileSystemAccessRule(
                adminGroups,
                FileSystemRights.ListDirectory |
                FileSystemRights.ReadExtendedAttributes |
                FileSystemRights.ReadAttributes |
                FileSystemRights.Delete |
                FileSystemRights.ReadPermissions,
                AccessControlType.Allow));

            // Set those access rules on the file:
            fileSecurity.SetAccessRuleProtection(true, false);

            // Protection is on and inherited entries are dropped rather than copied, so the file
            // keeps only the rules set in this method.
            _fileSystem.File.SetAccessControl(path, fileSecurity);
        }

        [SupportedOSPlatform("windows")]
        public Task<ITPSLockedFile> LockAsync(string folder, string fileName, CancellationToken ct)
        {
            // Arguments are checked before the worker starts, so bad input throws to the caller
            // directly instead of faulting the returned task.
            if (String.IsNullOrEmpty(folder))
                throw new ArgumentNullException("folder", "TPSFileLocker.LockAsync: invalid argument \"folder\"");
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("fileName", "TPSFileLocker.LockAsync: invalid argument \"fileName\"");

            Folder = folder;
            FileName = fileName;

            var path = _fileSystem.Path.Combine(Folder, FileName);
            // The trusted copy sits beside the main file with .bak appended; for folder D and name
            // f.dat the paths are D\f.dat and D\f.dat.bak.
            var pathTrustedFile = path + ".bak";

            return Task.Run(() =>
            {
                // A second lock on the same locker fails inside the worker, so the error surfaces
                // when the task is awaited.
                if (WriteStream != null)
                    throw new InvalidOperationException("TPSFileLocker.LockAsync: file " + path + " is already locked by this locker");

                // The main file is rebuilt on every lock: deleted here, then either refilled from
                // the backup or recreated empty by the open below.
                if (_fileSystem.File.Exists(path))
                    _fileSystem.File.Delete(path);

                byte[] data = null;

                if (_fileSystem.File.Exists(pathTrustedFile))
                {
                    // Permissions are narrowed before the backup is read and copied over the main
                    // file, so the copy comes from a file that only the current account and local
                    // system may write.
                    RestrictFileWriteToCurrentAccountOnly(pathTrustedFile);
                    data = _fileSystem.File.ReadAllBytesAsync(pathTrustedFile, ct).GetAwaiter().GetResult();
                    _fileSystem.File.WriteAllBytesAsync(path, data, ct).GetAwaiter().GetResult();
                    TrustedWriteStream = _fileSystem.File.Open(pathTrustedFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                else
                {
                    // When there is no backup yet, a one-byte backup is created. Right after this
                    // lock the backup holds one zero byte while the main file is empty.
                    _fileSystem.File.WriteAllBytesAsync(pathTrustedFile, new byte[1]).GetAwaiter().GetResult();
                    RestrictFileWriteToCurrentAccountOnly(pathTrustedFile);
                    TrustedWriteStream = _fileSystem.File.Open(pathTrustedFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }

                try
                {
                    // FileShare.Read lets TPSFileReader read the file while this handle keeps
                    // write access, because the reader opens with read access and ReadWrite
                    // sharing.
                    WriteStream = _fileSystem.File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                }
                catch
                {
                    // Unlock skips a locker without a main stream, so the backup is released here.
                    TrustedWriteStream.Dispose();
                    throw;
                }

                // The writer shares these streams without disposing them; Unlock disposes them.
                Writer = new TPSFileWriter(_fileSystem, WriteStream, TrustedWriteStream);

                return this as ITPSLockedFile;
            });
        }

        public void Unlock()
        {
            // Calling Unlock when no lock is held, or calling it a second time, does nothing
            // because WriteStream is null then.
            if(WriteStream != null)
            {
                Writer = null;

                WriteStream.Dispose();
                WriteStream = null;

                Folder = null;
                FileName = null;

                TrustedWriteStream.Dispose();
            }
        }
    }
}
