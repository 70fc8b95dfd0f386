/*
 * Tests the service host's silent update through SilentUpdateHost: the running service launching a
 * newer installer, single passes that fall back to the second channel, find nothing newer, refuse
 * a bad manifest, hash, signature or a running UI, or fail to reach the feed, and the wait after a
 * server error. Each test checks the launcher and the status file, and where relevant the
 * telemetry and the tray's own decision whether to run its loud update.
 */
using System.Reflection;
using System.Security.Cryptography;
using ATServiceHost.SilentUpdate;
using GarreDex.interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Tests.Common;
using Xunit;

namespace Tests.SilentUpdate
{
    public class SilentUpdateTests
    {
        // Signatures SecureLauncher (008) takes as valid and as untrusted.
        private const SignatureType Trusted = SignatureType.eAlvovio;
        private const SignatureType Untrusted = SignatureType.eInvalid;

        private static readonly byte[] Installer = { 0x4d, 0x5a, 1, 2, 3 };
        /// <summary>
        /// Uppercase hex from Convert.ToHexString; Manifest lowercases it before use.
        /// </summary>
        private static readonly string InstallerHash = Convert.ToHexString(SHA256.HashData(Installer));

        private static string Manifest(string version, string url = "installer.exe", string hash = null) =>
            "{\"version\":\"" + version + "\"" + (url != null ? ",\"url\":\"" + url + "\"" : "")
            + ",\"sha256sum\":\"" + (hash ?? InstallerHash.ToLowerInvariant()) + "\"}";

        private static async Task WaitUntil(Func<bool> condition)
        {
            // The status file is empty for a moment while the service rewrites it.
            bool Holds() { try { return condition(); } catch (Newtonsoft.Json.JsonReaderException) { return false; } }
            await Wait.Until(Holds, 200, 25);
        }

        /// <summary>The tray's loud updater reads the status file: false means "the silent update succeeded recently".</summary>
        private static Task<bool> TrayShouldRunLoudUpdate(SilentUpdateHost host)
        {
            // Reached by name and reflection because the tray's class and method are not public;
            // the true argument fails the test if the type is missing.
            var type = Assembly.Load("ATTray").GetType("ATTray.Components.ProductUpdateService", true);
            var services = new ServiceCollection().AddSingleton<ITPSFileReader>(
                new ATTray.Win.TPSFileReader(new System.IO.Abstractions.FileSystem())).BuildServiceProvider();
            // Only the configuration, the folder client and a provider holding a file reader are
            // passed; the other constructor arguments are null.
            var tray = Activator.CreateInstance(type, host.Services.GetRequiredService<IConfiguration>(),
                host.Services.GetRequiredService<ICommonClient>(), null, null, services, null);
            return (Task<bool>)type.GetMethod("ShouldContinueWithLoudUpdateAsync", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(tray, new object[] { CancellationToken.None });
        }

        [Fact]
        public async Task Service_LaunchesNewerValidInstallerWithIcarusArguments()
        {
            using var host = new SilentUpdateHost();
            host.Signature.Signature = Trusted;
            host.Publish("nat_2.0.0_alllanguages", Manifest("2.0.0.0"), Installer);
            var service = ActivatorUtilities.CreateInstance<ProductUpdateService>(host.Services);

            await service.StartAsync(default);
            // Polls until the launch and the final status are both in place before stopping the
            // service.
            await WaitUntil(() => host.Launcher.Launched.Count == 1 && host.Status() == (13, 1));
            await service.StopAsync(default);

            // The first channel's manifest was served, and its installer runs with /silent
            // /noreboot.
            Assert.Equal((host.InstallerPath, "/silent /noreboot"), host.Launcher.Launched.Single());
            Assert.Equal(Installer, File.ReadAllBytes(host.InstallerPath));
            Assert.Equal((int)ProductUpdateResultState.installer_launched, host.Status().Item1);
            Assert.False(await TrayShouldRunLoudUpdate(host));
            Assert.True((bool)host.Posted("check_update")["found_new_version"]);
            // One attempt: the download succeeded at the first try.
            Assert.Equal(1, (int)host.Posted("download_update")["attempts"]);
        }

        [Fact]
        public async Task FallsBackToSecondChannelWhenFirstManifestIsMissing()
        {
            using var host = new SilentUpdateHost();
            host.Signature.Signature = Trusted;
            // Only the second channel has a manifest, so the first channel's request gets 404.
            host.Publish("nat_1.0.0_alllanguages", Manifest("2.0.0.0"), Installer);

            var result = await host.RunOnceAsync();

            Assert.True(result.Succeeded);
            // The second channel's installer gets /qn /noreboot instead.
            Assert.Equal((host.InstallerPath, "/qn /noreboot"), host.Launcher.Launched.Single());
        }

        [Fact]
        public async Task NoUpdateWhenVersionIsNotNewer()
        {
            using var host = new SilentUpdateHost();
            host.Publish("nat_2.0.0_alllanguages", Manifest("1.9.0.999"), Installer);

            await host.RunOnceAsync();

            // A version equal to the product's counts as no update and still records success 1.
            Assert.Equal(((int)ProductUpdateResultState.update_not_available, 1), host.Status());
            Assert.Empty(host.Launcher.Launched);
            // The installer is not downloaded when there is no newer version.
            Assert.DoesNotContain("/feed/installer.exe", host.Feed.Requests);
        }

        [Theory]
        [InlineData("no-url", ProductUpdateResultState.manifest_validation_after_download_failed)]
        [InlineData("wrong-hash", ProductUpdateResultState.installer_validation_after_download_failed)]
        [InlineData("untrusted", ProductUpdateResultState.installer_validation_after_download_failed)]
        [InlineData("ui-running", ProductUpdateResultState.waiting_for_installer_launch_condition_failed)]
        public async Task RefusalIsRecordedAndNothingLaunched(string refusal, ProductUpdateResultState state)
        {
            using var host = new SilentUpdateHost();
            // Each case breaks one condition and leaves the others valid.
            host.Signature.Signature = refusal == "untrusted" ? Untrusted : Trusted;
            host.Factories.Ui.Running = refusal == "ui-running";
            host.Publish("nat_2.0.0_alllanguages",
                Manifest("2.0.0.0", refusal == "no-url" ? null : "installer.exe", refusal == "wrong-hash" ? new string('0', 64) : null),
                Installer);

            var result = await host.RunOnceAsync();

            Assert.False(result.Succeeded);
            Assert.Equal(((int)state, 0), host.Status());
            Assert.Empty(host.Launcher.Launched);
            if (refusal == "wrong-hash")
            {
                // A download that fails the hash check leaves no installer file behind.
                Assert.False(File.Exists(host.InstallerPath));
                Assert.Equal("installer_hash", (string)host.Posted("download_update")["error"]["product_error_code"]);
            }
        }

        [Fact]
        public async Task UnreachableFeedIsANetworkError()
        {
            // A free port with nothing listening, so the connection itself fails.
            using var host = new SilentUpdateHost($"http://127.0.0.1:{Loopback.FreePort()}/feed");

            var result = await host.RunOnceAsync();

            Assert.Equal(((int)ProductUpdateResultState.manifest_download_failed, 0), host.Status());
            // Having no HTTP status at all is what selects the network-error interval.
            Assert.Null(result.HttpStatus);
            Assert.Equal("ProductUpdate:IntervalInMinutesNetworkError", ProductUpdateService.GetIntervalKey(result));
        }

        [Fact]
        public async Task Service_WaitsTheServerErrorIntervalAfterAServerError()
        {
            using var host = new SilentUpdateHost(settings: new() { ["ProductUpdate:IntervalInMinutesServerError"] = "0.002" });
            // The first channel has no entry and answers 404; this second channel answers 500.
            host.Feed.Files["/feed/nat_1.0.0_alllanguages.json"] = (500, Array.Empty<byte>());
            var service = ActivatorUtilities.CreateInstance<ProductUpdateService>(host.Services);

            await service.StartAsync(default);
            // Two attempts a pass: the third and fourth mean a second pass ran after ~0.12 s, not after 480 min.
            // The status is read before the stop: a pass cancelled while writing leaves the file empty.
            await WaitUntil(() => host.Feed.Requests.Count(r => r == "/feed/nat_1.0.0_alllanguages.json") >= 4
                && host.Status() == ((int)ProductUpdateResultState.manifest_download_failed, 0));
            await service.StopAsync(default);
        }
    }
}
