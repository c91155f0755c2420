/*
 * Runs a one-window Windows Forms setup that unpacks an MSIX bundle and a certificate embedded in
 * the executable into a new temp folder. It adds that certificate to the machine's TrustedPeople
 * store after matching its thumbprint, then deploys the bundle through a hidden PowerShell
 * Add-AppxPackage call. SetupForm runs these steps on a thread-pool worker and posts every UI
 * change back through BeginInvoke. Program holds the constants and the static steps, which the
 * form calls in a fixed order: extract both resources, trust the certificate, install the bundle,
 * then optionally launch the app. The package family name returned by the install step is the only
 * state passed from the worker to the Launch button.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Holds the package identity constants and the static steps the form calls; none of these steps
/// touch controls, so the worker thread can run them.
/// </summary>
internal static class Program {
    internal const string PackageName = "MiraVia.MoonMarrow";
    internal const string PackageFamilyName = "MiraVia.MoonMarrow_ae8rzbwm6mg9c";
    internal const string AppVersion = "1.0.2.0";
    /// <summary>
    /// Compared case-insensitively, both against the extracted certificate and when scanning the
    /// store for a copy already there.
    /// </summary>
    internal const string ExpectedThumbprint = "18B4E99BC4EADEB2078CDB450CDD42F99B66C0E6";
    /// <summary>
    /// Manifest resource names; ExtractResource throws InvalidOperationException if either one is
    /// missing from the assembly.
    /// </summary>
    internal const string BundleResource = "MoonMarrow.Bundle";
    internal const string CertResource = "MoonMarrow.Certificate";

    /// <summary>
    /// Reports the native processor architecture even when a 32-bit process runs under WOW64.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern void GetNativeSystemInfo(out SYSTEM_INFO lpSystemInfo);

    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }

    internal static string DetectNativeArchitecture() {
        SYSTEM_INFO info;
        GetNativeSystemInfo(out info);
        // The cases are the Windows PROCESSOR_ARCHITECTURE codes for AMD64 (9), Intel (0) and
        // ARM64 (12); any other code falls through to a label, e.g. 5 yields "Architecture 5"
        // instead of an error.
        switch (info.wProcessorArchitecture) {
            case 9: return "x64";
            case 0: return "x86";
            case 12: return "ARM64";
            default: return "Architecture " + info.wProcessorArchitecture.ToString();
        }
    }

    /// <summary>
    /// Field order and types follow the native SYSTEM_INFO layout so the out parameter marshals
    /// correctly; only wProcessorArchitecture is read.
    /// </summary>
    internal struct SYSTEM_INFO {
        internal ushort wProcessorArchitecture;
        internal ushort wReserved;
        internal uint dwPageSize;
        internal IntPtr lpMinimumApplicationAddress;
        internal IntPtr lpMaximumApplicationAddress;
        internal IntPtr dwActiveProcessorMask;
        internal uint dwNumberOfProcessors;
        internal uint dwProcessorType;
        internal uint dwAllocationGranularity;
        internal ushort wProcessorLevel;
        internal ushort wProcessorRevision;
    }

    internal static void ExtractResource(string resourceName, string destination) {
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream stream = asm.GetManifestResourceStream(resourceName)) {
            if (stream == null) {
                throw new InvalidOperationException("Embedded resource missing: " + resourceName);
            }
            // FileMode.Create overwrites any file already at the destination, and FileShare.None
            // keeps other processes out until the copy finishes.
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None)) {
                stream.CopyTo(output);
            }
        }
    }

    /// <summary>
    /// Refuses the certificate unless its thumbprint equals ExpectedThumbprint, then adds it to
    /// LocalMachine TrustedPeople; writing to a machine store needs administrator rights, otherwise
    /// Open or Add throws and the form reports the failure.
    /// </summary>
    internal static void TrustCertificate(string certPath) {
        X509Certificate2 cert = new X509Certificate2(certPath);
        if (!string.Equals(cert.Thumbprint, ExpectedThumbprint, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("Embedded signing certificate thumbprint mismatch.");
        }
        using (X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine)) {
            store.Open(OpenFlags.ReadWrite);
            // Returns early if a certificate with the same thumbprint is already present, so
            // repeated runs don't add a duplicate.
            foreach (X509Certificate2 existing in store.Certificates) {
                if (string.Equals(existing.Thumbprint, ExpectedThumbprint, StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
            }
            store.Add(cert);
        }
    }

    internal static string PowerShellPath() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32\\WindowsPowerShell\\v1.0\\powershell.exe");
    }

    /// <summary>
    /// Success is judged by a marker file that the script writes only after Add-AppxPackage
    /// returns, with a separate error file holding the failure text. Returns the fixed
    /// PackageFamilyName, or throws InvalidOperationException on failure and TimeoutException after
    /// 120 seconds.
    /// </summary>
    internal static string InstallBundle(string bundlePath) {
        string tempDir = Path.GetDirectoryName(bundlePath);
        string markerPath = Path.Combine(tempDir, "MoonMarrow-install-success.marker");
        string errorPath = Path.Combine(tempDir, "MoonMarrow-install-error.txt");
        // Marker and error files from an earlier attempt are removed first so that a leftover
        // marker is not read as success; delete failures are ignored.
        try { if (File.Exists(markerPath)) { File.Delete(markerPath); } } catch { }
        try { if (File.Exists(errorPath)) { File.Delete(errorPath); } } catch { }
        // Wraps each path in PowerShell single quotes and doubles any embedded quote:
        // C:\Temp\it's\x.msixbundle becomes 'C:\Temp\it''s\x.msixbundle', which PowerShell reads
        // back literally.
        string quotedBundle = "'" + bundlePath.Replace("'", "''") + "'";
        string quotedMarker = "'" + markerPath.Replace("'", "''") + "'";
        string quotedError = "'" + errorPath.Replace("'", "''") + "'";
        // With ErrorActionPreference set to Stop, non-terminating errors also reach the catch
        // block, which writes the error text and exits with 1.
        string script = "$ErrorActionPreference='Stop'; try { Add-AppxPackage -Path " + quotedBundle + " -ForceApplicationShutdown; Set-Content -LiteralPath " + quotedMarker + " -Value 'OK' -NoNewline -Encoding ASCII; exit 0; } catch { ($_ | Out-String) | Set-Content -LiteralPath " + quotedError + " -Encoding UTF8; exit 1; }";
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script never has to be quoted on the command line.
        string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        using (Process process = Process.Start(new ProcessStartInfo {
            FileName = PowerShellPath(),
            Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
            UseShellExecute = false,
            CreateNoWindow = true
        })) {
            // Polls every 100 ms, checking the marker first, then process exit, then the 120000 ms
            // limit, for at most about 1200 rounds.
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (true) {
                // Once the marker exists the install counts as done; the process gets 3 s to exit
                // and is killed if it is still running, and the result is success either way.
                if (File.Exists(markerPath)) {
                    if (!process.WaitForExit(3000)) {
                        try { process.Kill(); } catch { }
                        try { process.WaitForExit(2000); } catch { }
                    }
                    return PackageFamilyName;
                }
                // A zero exit with the marker present counts as success, which covers a marker
                // written between the two checks; any other exit reports the error file, or a
                // generic message if that file is missing or blank.
                if (process.HasExited) {
                    if (process.ExitCode == 0 && File.Exists(markerPath)) {
                        return PackageFamilyName;
                    }
                    string detail = "";
                    try { if (File.Exists(errorPath)) { detail = File.ReadAllText(errorPath).Trim(); } } catch { }
                    if (string.IsNullOrWhiteSpace(detail)) { detail = "PowerShell exited before the success marker was written."; }
                    throw new InvalidOperationException("Windows package deployment failed (exit " + process.ExitCode.ToString() + ").\r\n\r\n" + detail);
                }
                if (stopwatch.ElapsedMilliseconds > 120000L) {
                    try { process.Kill(); } catch { }
                    throw new TimeoutException("Windows package deployment did not complete within 120 seconds.");
                }
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// A null or whitespace name does nothing; otherwise Explorer opens the app user model ID made
    /// of the family name followed by !App.
    /// </summary>
    internal static void LaunchApp(string packageFamilyName) {
        if (string.IsNullOrWhiteSpace(packageFamilyName)) {
            return;
        }
        Process.Start(new ProcessStartInfo {
            FileName = "explorer.exe",
            Arguments = "shell:AppsFolder\\" + packageFamilyName + "!App",
            UseShellExecute = true
        });
    }
}

/// <summary>
/// Install and Launch share one position: after success Install is hidden and Launch is shown.
/// Close stays disabled while work runs, and OnFormClosing checks that same state.
/// </summary>
internal sealed class SetupForm : Form {
    private readonly Label titleLabel;
    private readonly Label infoLabel;
    private readonly Label statusLabel;
    private readonly ProgressBar progress;
    private readonly Button installButton;
    private readonly Button launchButton;
    private readonly Button closeButton;
    /// <summary>
    /// Set by the worker and read by the Launch handler; Launch only becomes visible in the success
    /// callback, which is queued after this assignment.
    /// </summary>
    private string installedPackageFamilyName;

    internal SetupForm() {
        Text = "Moon Marrow Setup";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(520, 278);
        BackColor = SystemColors.Window;

        titleLabel = new Label();
        titleLabel.Text = "Moon Marrow";
        titleLabel.Font = new Font("Segoe UI", 22, FontStyle.Regular);
        titleLabel.AutoSize = true;
        titleLabel.Location = new Point(28, 24);
        Controls.Add(titleLabel);

        infoLabel = new Label();
        infoLabel.Text = "Version " + Program.AppVersion + "    |    " + Program.DetectNativeArchitecture() + "\r\nThis installer contains both x64 and ARM64 packages. Windows selects the matching one automatically.";
        infoLabel.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        infoLabel.AutoSize = false;
        infoLabel.Size = new Size(462, 48);
        infoLabel.Location = new Point(31, 76);
        Controls.Add(infoLabel);

        progress = new ProgressBar();
        progress.Style = ProgressBarStyle.Blocks;
        progress.Minimum = 0;
        progress.Maximum = 100;
        progress.Value = 0;
        progress.Size = new Size(458, 18);
        progress.Location = new Point(31, 137);
        Controls.Add(progress);

        statusLabel = new Label();
        statusLabel.Text = "Ready to install.";
        statusLabel.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
        statusLabel.AutoSize = false;
        statusLabel.Size = new Size(458, 40);
        statusLabel.Location = new Point(31, 166);
        Controls.Add(statusLabel);

        installButton = new Button();
        installButton.Text = "Install";
        installButton.Size = new Size(100, 34);
        installButton.Location = new Point(281, 222);
        installButton.Click += InstallButton_Click;
        Controls.Add(installButton);

        launchButton = new Button();
        launchButton.Text = "Launch";
        launchButton.Size = new Size(100, 34);
        launchButton.Location = new Point(281, 222);
        launchButton.Visible = false;
        launchButton.Click += LaunchButton_Click;
        Controls.Add(launchButton);

        closeButton = new Button();
        closeButton.Text = "Close";
        closeButton.Size = new Size(100, 34);
        closeButton.Location = new Point(389, 222);
        closeButton.Click += delegate { Close(); };
        Controls.Add(closeButton);

        // Enter triggers Install and Esc triggers Close; after success, Enter moves to Launch.
        AcceptButton = installButton;
        CancelButton = closeButton;
    }

    private void InstallButton_Click(object sender, EventArgs e) {
        installButton.Enabled = false;
        closeButton.Enabled = false;
        statusLabel.Text = "Preparing installation...";
        progress.Style = ProgressBarStyle.Marquee;
        progress.MarqueeAnimationSpeed = 30;

        // The steps run on a thread-pool thread so the marquee keeps animating; every control
        // change from here goes through BeginInvoke.
        ThreadPool.QueueUserWorkItem(delegate {
            string tempDir = null;
            try {
                tempDir = Path.Combine(Path.GetTempPath(), "MoonMarrow-Setup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                string bundlePath = Path.Combine(tempDir, "MoonMarrow.msixbundle");
                string certPath = Path.Combine(tempDir, "MoonMarrow-Test-Signing.cer");

                Program.ExtractResource(Program.BundleResource, bundlePath);
                Program.ExtractResource(Program.CertResource, certPath);
                // Trust comes before install because Add-AppxPackage rejects a bundle whose signer
                // is not trusted.
                SetStatus("Trusting Moon Marrow TEST signing certificate...");
                Program.TrustCertificate(certPath);
                SetStatus("Installing Moon Marrow for " + Program.DetectNativeArchitecture() + "...");
                installedPackageFamilyName = Program.InstallBundle(bundlePath);

                BeginInvoke((MethodInvoker)delegate {
                    progress.Style = ProgressBarStyle.Blocks;
                    progress.MarqueeAnimationSpeed = 0;
                    progress.Value = 100;
                    statusLabel.Text = "Installed successfully. If Explorer thumbnails do not refresh immediately, restart File Explorer once.";
                    installButton.Visible = false;
                    launchButton.Visible = true;
                    launchButton.Enabled = true;
                    closeButton.Enabled = true;
                    AcceptButton = launchButton;
                });
            } catch (Exception ex) {
                BeginInvoke((MethodInvoker)delegate {
                    progress.Style = ProgressBarStyle.Blocks;
                    progress.MarqueeAnimationSpeed = 0;
                    progress.Value = 0;
                    statusLabel.Text = "Installation failed.";
                    installButton.Enabled = true;
                    closeButton.Enabled = true;
                    MessageBox.Show(this, ex.Message + "\r\n\r\nIf the same Moon Marrow version is already installed, uninstall it first and run Setup again.", "Moon Marrow Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            } finally {
                // Runs after success or failure, possibly before the queued UI callback; that
                // callback uses only controls, not temp files. Errors while deleting are ignored.
                if (!string.IsNullOrEmpty(tempDir)) {
                    try { Directory.Delete(tempDir, true); } catch { }
                }
            }
        });
    }

    /// <summary>
    /// The title bar and Alt+F4 are held back like the Close button while the worker runs.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Only closes started by the user are blocked; closes for other reasons, such as Windows
        // shutting down, go through.
        if (e.CloseReason == CloseReason.UserClosing && !closeButton.Enabled) {
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    private void LaunchButton_Click(object sender, EventArgs e) {
        try {
            // If Explorer cannot be started, the exception is shown and the form stays open.
            Program.LaunchApp(installedPackageFamilyName);
            Close();
        } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "Moon Marrow Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Queues the text change on the UI thread without waiting, so the worker continues at once.
    /// </summary>
    private void SetStatus(string text) {
        BeginInvoke((MethodInvoker)delegate { statusLabel.Text = text; });
    }
}
