using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Runs inside stubs/windows-host.sh, which stands in for the Windows host: kernel32, PowerShell
/// with Add-AppxPackage, explorer.exe, and records in WINDOWS_HOST_STATE.
/// </summary>
public sealed class SetupTests : IDisposable {
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string HostState = Environment.GetEnvironmentVariable("WINDOWS_HOST_STATE");
    private readonly string tempDir = Path.Combine(Path.GetTempPath(), "SetupTests-" + Guid.NewGuid().ToString("N"));

    public SetupTests() {
        // The runner moves the working folder next to the tests; the program runs from the host's.
        Environment.CurrentDirectory = Path.GetDirectoryName(HostState);
        Directory.CreateDirectory(tempDir);
    }

    public void Dispose() {
        Directory.Delete(tempDir, true);
    }

    [Fact]
    public void Window_ShowsTitleVersionArchitectureAndButtons_AndCloseClosesIt() {
        using (SetupForm form = new SetupForm()) {
            form.Show();
            Button[] buttons = form.Controls.OfType<Button>().ToArray();
            Assert.Equal("Moon Marrow Setup", form.Text);
            Assert.Contains(form.Controls.Cast<Control>(), control => control.Text == "Moon Marrow");
            Assert.Contains(form.Controls.Cast<Control>(), control => control.Text.StartsWith("Version 1.0.2.0    |    " + Program.DetectNativeArchitecture() + "\r\n"));
            Assert.Equal(new[] { "Install", "Close" }, buttons.Where(button => button.Visible).Select(button => button.Text));
            buttons.Single(button => button.Text == "Close").PerformClick();
            Assert.True(form.IsDisposed || !form.Visible);
        }
    }

    [Fact]
    public void Window_StaysOpenWhenClosedDuringInstall_AndClosesAfterIt() {
        using (SetupForm form = new SetupForm()) {
            form.Show();
            Button[] buttons = form.Controls.OfType<Button>().ToArray();
            Button close = buttons.Single(button => button.Text == "Close");
            buttons.Single(button => button.Text == "Install").PerformClick();

            form.Close();
            Assert.False(form.IsDisposed);
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!close.Enabled && stopwatch.ElapsedMilliseconds < 60000) {
                Application.DoEvents();
                Thread.Sleep(50);
            }

            Assert.Contains(form.Controls.Cast<Control>(), control => control.Text.StartsWith("Installed successfully."));
            Assert.True(buttons.Single(button => button.Text == "Launch").Visible);
            form.Close();
            Assert.True(form.IsDisposed || !form.Visible);
        }
    }

    [Fact]
    public void DetectNativeArchitecture_NamesThisMachine() {
        string expected = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "ARM64"
            : RuntimeInformation.OSArchitecture == Architecture.X64 ? "x64" : "x86";
        Assert.Equal(expected, Program.DetectNativeArchitecture());
    }

    [Fact]
    public void Install_ExtractsTrustsAndDeploysTheEmbeddedBundle() {
        string bundlePath = Path.Combine(tempDir, "MoonMarrow.msixbundle");
        string certPath = Path.Combine(tempDir, "MoonMarrow-Test-Signing.cer");
        X509Certificate2 cert = new X509Certificate2(Path.Combine(Here, "MoonMarrow-Test-Signing.cer"));
        using (X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine)) {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(cert);
        }

        Program.ExtractResource(Program.BundleResource, bundlePath);
        Program.ExtractResource(Program.CertResource, certPath);
        Program.TrustCertificate(certPath);
        Program.TrustCertificate(certPath);
        string familyName = Program.InstallBundle(bundlePath);

        Assert.Equal(File.ReadAllBytes(Path.Combine(Here, "MoonMarrow.msixbundle")), File.ReadAllBytes(bundlePath));
        Assert.Equal(cert.RawData, File.ReadAllBytes(certPath));
        using (X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine)) {
            store.Open(OpenFlags.ReadOnly);
            Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, Program.ExpectedThumbprint, false));
        }
        Assert.Equal(Program.PackageFamilyName, familyName);
        Assert.Contains(bundlePath + " ForceApplicationShutdown=True", File.ReadAllLines(Path.Combine(HostState, "appx-deployments.log")));
    }

    [Fact]
    public void LaunchApp_OpensTheAppThroughExplorer_AndNothingForAnEmptyName() {
        string log = Path.Combine(HostState, "explorer.log");
        File.Delete(log);

        Program.LaunchApp("");
        Program.LaunchApp(" ");
        Program.LaunchApp(Program.PackageFamilyName);

        Stopwatch stopwatch = Stopwatch.StartNew();
        while (!File.Exists(log) && stopwatch.ElapsedMilliseconds < 10000) {
            Thread.Sleep(100);
        }
        string target = Assert.Single(File.ReadAllLines(log));
        Assert.StartsWith("shell:AppsFolder", target);
        Assert.EndsWith(Program.PackageFamilyName + "!App", target);
    }

    [Fact]
    public void ExtractResource_RefusesAnUnknownName() {
        string destination = Path.Combine(tempDir, "other.bin");
        InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => Program.ExtractResource("MoonMarrow.Other", destination));
        Assert.Equal("Embedded resource missing: MoonMarrow.Other", error.Message);
        Assert.False(File.Exists(destination));
    }

    [Fact]
    public void TrustCertificate_RefusesAnotherThumbprint() {
        string otherPath = Path.Combine(Here, "Other-Signing.cer");
        InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => Program.TrustCertificate(otherPath));
        Assert.Equal("Embedded signing certificate thumbprint mismatch.", error.Message);
        using (X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine)) {
            store.Open(OpenFlags.ReadOnly);
            Assert.Empty(store.Certificates.Find(X509FindType.FindByThumbprint, new X509Certificate2(otherPath).Thumbprint, false));
        }
    }

    [Fact]
    public void InstallBundle_ReportsTheDeploymentErrorOfARefusedBundle() {
        string bundlePath = Path.Combine(tempDir, "MoonMarrow.msixbundle");
        File.WriteAllBytes(bundlePath, new byte[0]);

        InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => Program.InstallBundle(bundlePath));

        Assert.StartsWith("Windows package deployment failed (exit 1).", error.Message);
        Assert.Contains("0x80073CF0", error.Message);
        Assert.False(File.Exists(Path.Combine(tempDir, "MoonMarrow-install-success.marker")));
    }
}
