/*
 * Tests the self-update chain: bootstrap argument parsing, the strict-upgrade rule, the package
 * verifier, cleanup of packages, rollbacks and bootstrap copies, the ready-file wait and the
 * application handshake switches. Packages are staged where EnsurePackagePath puts them for a
 * version, and most tests use a version of their own so staged files do not collide.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using ObdaZo.Launcher.Core;
using ObdaZo.Launcher.Infrastructure;
using Xunit;

namespace ObdaZo.Launcher.Tests;

public class UpdateTests
{
    private static readonly byte[] Package = "MZ fake launcher package"u8.ToArray();
    /// <summary>
    /// ToHexString yields uppercase, and several tests lowercase it to show that case does not
    /// matter.
    /// </summary>
    private static readonly string PackageHash = Convert.ToHexString(SHA256.HashData(Package));

    private static UpdateRelease Release(string version = "9.1.0", long? size = null, string? sha = null)
        => new(version, "https://obdazo.ru/downloads/launcher.exe", size ?? Package.Length, sha ?? PackageHash, "", "", false, DateTime.UtcNow);

    /// <summary>
    /// Writes to the path the cleanup helper gives for the version, so later validation finds the
    /// file inside the update folder.
    /// </summary>
    private static string StagePackage(string version)
    {
        var path = GeneratedUpdateArtifactCleanup.EnsurePackagePath(version);
        File.WriteAllBytes(path, Package);
        return path;
    }

    /// <summary>
    /// A complete valid argument set: bootstrap switch, parent process 42, the staged package,
    /// version, size and lowercase hash, followed by the test's extras.
    /// </summary>
    private static string[] BootstrapArguments(string package, params string[] extra) =>
        [LauncherSelfUpdater.BootstrapSwitch, "--parent-pid=42", "--package=" + package, "--version=9.2.0",
         $"--size={Package.Length}", "--sha256=" + PackageHash.ToLowerInvariant(), .. extra];

    [Fact]
    public void Bootstrap_arguments_parse_into_a_command()
    {
        var package = StagePackage("9.2.0");

        var command = LauncherSelfUpdater.ParseBootstrapArguments(BootstrapArguments(package, "--allow-unsigned"));

        // With --allow-unsigned the thumbprint is empty, while a 40-character thumbprint turns
        // AllowUnsigned off.
        Assert.Equal(new LauncherSelfUpdateCommand(42, package, "9.2.0", Package.Length, PackageHash.ToLowerInvariant(), "", true), command);
        var signed = LauncherSelfUpdater.ParseBootstrapArguments(BootstrapArguments(package, "--thumbprint=" + new string('A', 40)));
        Assert.False(signed.AllowUnsigned);
    }

    /// <summary>
    /// The rows give a repeated switch, a too-short thumbprint, both signing modes at once, a
    /// second --size, and a stray argument without a dash.
    /// </summary>
    [Theory]
    [InlineData("--allow-unsigned", "--allow-unsigned")]
    [InlineData("--thumbprint=ABCD")]
    [InlineData("--allow-unsigned", "--thumbprint=AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("--allow-unsigned", "--size=1")]
    [InlineData("--allow-unsigned", "stray")]
    public void Bootstrap_arguments_refuse_duplicates_bad_shapes_and_mixed_signing(params string[] extra)
    {
        var package = StagePackage("9.2.0");
        Assert.Throws<InvalidOperationException>(() => LauncherSelfUpdater.ParseBootstrapArguments(BootstrapArguments(package, extra)));
    }

    [Fact]
    public void Bootstrap_arguments_refuse_a_package_outside_the_update_folder()
    {
        // The file name is right but the folder is not, so the location is checked and not just
        // the name.
        var outside = TestEnvironment.TempFile("ObdaZo.Launcher-9.2.0.exe");
        File.WriteAllBytes(outside, Package);
        Assert.Throws<InvalidOperationException>(() => LauncherSelfUpdater.ParseBootstrapArguments(BootstrapArguments(outside, "--allow-unsigned")));
        // A --version argument alone, without the bootstrap switch, is not a bootstrap run.
        Assert.False(LauncherSelfUpdater.IsBootstrapInvocation(["--version=1"]));
    }

    [Fact]
    public void Strict_upgrade_needs_the_product_and_a_newer_version()
    {
        LauncherUpdatePolicy.EnsureStrictUpgrade("ObdaZo.Launcher", "1.2.3", "1.2.4");
        Assert.Throws<InvalidOperationException>(() => LauncherUpdatePolicy.EnsureStrictUpgrade("ObdaZo.Launcher", "1.2.3.0", "1.2.3"));
        Assert.Throws<InvalidDataException>(() => LauncherUpdatePolicy.EnsureStrictUpgrade("Other", "1.2.3", "1.2.4"));
        Assert.Throws<InvalidDataException>(() => LauncherUpdatePolicy.EnsureStrictUpgrade("ObdaZo.Launcher", null, "1.2.4"));
    }

    [Fact]
    public void A_build_that_is_not_single_file_runs_in_place_and_installs_nothing()
    {
        // The test assembly is not a single-file build, so nothing is installed and no stable copy
        // is written.
        Assert.False(LauncherInstallation.InstallAndRelaunchIfNeeded(["--version"]));
        Assert.False(File.Exists(LauncherInstallation.StableExecutablePath));
    }

    [Fact]
    public async Task Verifier_accepts_a_matching_unsigned_package_with_consent()
    {
        var path = StagePackage("9.3.0");
        // The expected hash is lowercase here, so the comparison ignores case.
        await UpdatePackageVerifier.VerifyFileAsync(path, Release(sha: PackageHash.ToLowerInvariant()), UpdateSignaturePolicy.AllowUnsignedWithExplicitConsent, CancellationToken.None);
    }

    [Fact]
    public async Task Verifier_refuses_missing_files_wrong_size_wrong_hash_and_links()
    {
        var path = StagePackage("9.4.0");
        var link = path + ".link.exe";
        // The symbolic link points at a valid package, yet it is still refused.
        File.CreateSymbolicLink(link, path);
        var policy = UpdateSignaturePolicy.AllowUnsignedWithExplicitConsent;

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePackageVerifier.VerifyFileAsync(path + ".missing", Release(), policy, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePackageVerifier.VerifyFileAsync(path, Release(size: 3), policy, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePackageVerifier.VerifyFileAsync(path, Release(sha: new string('0', 64)), policy, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePackageVerifier.VerifyFileAsync(link, Release(), policy, CancellationToken.None));
    }

    [Fact]
    public void Cleanup_validates_names_and_folders_and_deletes_consumed_packages()
    {
        var path = StagePackage("9.6.0");
        GeneratedUpdateArtifactCleanup.ValidatePackagePath(path, "9.6.0", false);
        // A wrong version is refused even when a missing file is allowed. A path for an unstaged
        // version is refused when the file must exist. A package name inside the bootstrap folder
        // is refused for being in the wrong folder.
        Assert.Throws<InvalidOperationException>(() => GeneratedUpdateArtifactCleanup.ValidatePackagePath(path, "9.6.1", true));
        Assert.Throws<InvalidOperationException>(() => GeneratedUpdateArtifactCleanup.ValidatePackagePath(path.Replace("9.6.0", "9.7.0"), "9.7.0", false));
        Assert.Throws<InvalidOperationException>(() => GeneratedUpdateArtifactCleanup.ValidatePackagePath(
            Path.Combine(GeneratedUpdateArtifactCleanup.EnsureBootstrapDirectory(), "ObdaZo.Launcher-9.6.0.exe"), "9.6.0", true));

        GeneratedUpdateArtifactCleanup.DeleteConsumedPackage(path, "9.6.0");
        Assert.False(File.Exists(path));

        // Bootstrap copies must start with BootstrapPrefix; a plain name like other.exe is
        // refused.
        var bootstrap = Path.Combine(GeneratedUpdateArtifactCleanup.EnsureBootstrapDirectory(), LauncherSelfUpdater.BootstrapPrefix + "1-a.exe");
        File.WriteAllBytes(bootstrap, Package);
        GeneratedUpdateArtifactCleanup.ValidateBootstrapPath(bootstrap);
        Assert.Throws<InvalidOperationException>(() => GeneratedUpdateArtifactCleanup.ValidateBootstrapPath(
            Path.Combine(GeneratedUpdateArtifactCleanup.EnsureBootstrapDirectory(), "other.exe")));
    }

    [Fact]
    public async Task Cleanup_prunes_old_rollbacks_and_removes_the_bootstrap()
    {
        var rollback = GeneratedUpdateArtifactCleanup.EnsureRollbackDirectory();
        var names = Enumerable.Range(1, 4).Select(i => Path.Combine(rollback, $"ObdaZo.Launcher-1.0.{i}.exe")).ToArray();
        for (var i = 0; i < names.Length; i++)
        {
            File.WriteAllBytes(names[i], Package);
            // Write times grow with the index, so 1.0.4 is the newest.
            File.SetLastWriteTimeUtc(names[i], new DateTime(2030, 1, 1).AddDays(i));
        }

        // Keeping two leaves the newest pair, 1.0.3 and 1.0.4. The assert assumes only this test
        // writes into the rollback folder.
        GeneratedUpdateArtifactCleanup.PruneRollbacks(2);
        Assert.Equal(names[2..], Directory.GetFiles(rollback).Order());

        var bootstrap = Path.Combine(GeneratedUpdateArtifactCleanup.EnsureBootstrapDirectory(), LauncherSelfUpdater.BootstrapPrefix + "2-b.exe");
        File.WriteAllBytes(bootstrap, Package);
        await LauncherSelfUpdater.CleanupBootstrapAfterReadyAsync(bootstrap, CancellationToken.None);
        // A whitespace path is accepted without throwing.
        await LauncherSelfUpdater.CleanupBootstrapAfterReadyAsync(" ", CancellationToken.None);
        Assert.False(File.Exists(bootstrap));
    }

    [Fact]
    public async Task Ready_wait_polls_again_while_the_ready_file_is_still_empty()
    {
        var handshake = LauncherUpdateHandshakeProtocol.CreateForBootstrap("9.5.0");
        // Runs the system sleep command as a live child process whose id goes into the ready file.
        // It is killed in finally whether or not the wait succeeds.
        using var child = Process.Start("sleep", "10");
        try
        {
            // An empty ready file must not end the wait; only the full ready content written 300
            // ms later does.
            File.WriteAllBytes(handshake.ReadyPath, []);
            var wait = LauncherUpdateHandshakeProtocol.WaitForReadyAsync(handshake, child, TimeSpan.FromSeconds(10), CancellationToken.None);
            await Task.Delay(300);
            File.WriteAllText(handshake.ReadyPath, handshake.ReadyContent(child.Id));
            await wait;
        }
        finally { child.Kill(); }
    }

    [Fact]
    public void Application_handshake_is_absent_on_a_normal_start_and_refused_when_partial()
    {
        // No update switches means a normal start and no handshake. --update-complete without a
        // valid --update-handshake throws.
        Assert.Null(LauncherSelfUpdater.TryCreateApplicationHandshake(["--local-candidate"]));
        Assert.Throws<InvalidOperationException>(() => LauncherSelfUpdater.TryCreateApplicationHandshake(["--update-complete=1.2.3"]));
        Assert.Throws<InvalidOperationException>(() => LauncherSelfUpdater.TryCreateApplicationHandshake(["--update-complete=1.2.3", "--update-handshake=xyz"]));
    }
}
