/*
 * Runs a small window that installs or refreshes an application folder from a downloaded zip
 * archive and launches its executable. CheckForUpdates compares a locally stored version with one
 * fetched from the network. A mismatch or a missing version file leads to DownloadUpdate, which
 * downloads the archive asynchronously with the target version as user state; OnDownloadCompleted
 * then replaces the folder and records the version. The state field, shown through statusLabel,
 * controls launching: only Ready allows it, and Failed makes the launch button retry the check.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Windows.Forms;

public sealed class UpdaterForm : Form
{
    private String baseDirectory;
    private String versionFile;
    private String archiveFile;
    private String executablePath;
    private UpdateState state;
    private IContainer components;
    private Button launchButton;
    private Button exitButton;
    private Label statusCaptionLabel;
    private Label versionCaptionLabel;
    private Label versionLabel;
    private Button checkButton;
    private Label statusLabel;
    private Button reinstallButton;
    private Button openFolderButton;
    private Button openSubfolderButton;
    private ProgressBar downloadProgressBar;

    /// <summary>
    /// All paths are fixed against the working directory at construction; the helpers that open
    /// folders read the working directory again at call time.
    /// </summary>
    public UpdaterForm()
    {
        InitializeComponent();
        baseDirectory = Directory.GetCurrentDirectory();
        versionFile = Path.Combine(baseDirectory, StringDecoder.GetString(1424437230));
        archiveFile = Path.Combine(baseDirectory, StringDecoder.GetString(1424437240));
        executablePath = Path.Combine(baseDirectory, StringDecoder.GetString(1424437198), StringDecoder.GetString(1424437184));
    }

    internal UpdateState GetState()
    {
        return state;
    }

    /// <summary>
    /// Stores the state and shows its text; any other value keeps the previous label text.
    /// </summary>
    internal void SetState(UpdateState value)
    {
        state = value;
        switch (state)
        {
            case UpdateState.Ready:
                statusLabel.Text = StringDecoder.GetString(1424437203);
                break;

            case UpdateState.Failed:
                statusLabel.Text = StringDecoder.GetString(1424437182);
                break;

            case UpdateState.Installing:
                statusLabel.Text = StringDecoder.GetString(1424437129);
                break;

            case UpdateState.Updating:
                statusLabel.Text = StringDecoder.GetString(1424436844);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Runs before launching and on exit so that no earlier instance of the application keeps
    /// running.
    /// </summary>
    public static void StopApplication()
    {
        String processName = StringDecoder.GetString(1424436855);
        if (IsProcessRunning(processName))
        {
            KillProcessesByName(processName);
        }
    }

    public static Boolean IsProcessRunning(String processName)
    {
        return Process.GetProcessesByName(processName).Length != 0;
    }

    /// <summary>
    /// Kills each matching process in turn; an exception from any one of them ends the loop and is
    /// shown, leaving the later processes running.
    /// </summary>
    public static void KillProcessesByName(String processName)
    {
        try
        {
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (Process process in processes)
            {
                process.Kill();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringDecoder.GetString(1424436806) + processName + StringDecoder.GetString(1424436743) + ex.Message);
        }
    }

    /// <summary>
    /// Without a version file this is a fresh install. Otherwise the remote version is downloaded
    /// and compared, and any difference, older or newer, triggers a download. A remote string
    /// without three parts parses as 0.0.0, which also counts as different unless the local text
    /// parses as 0.0.0 too.
    /// </summary>
    private void CheckForUpdates()
    {
        if (File.Exists(versionFile))
        {
            AppVersion localVersion = new AppVersion(File.ReadAllText(versionFile));
            versionLabel.Text = localVersion.ToString();
            try
            {
                WebClient client = new WebClient();
                AppVersion remoteVersion = new AppVersion(client.DownloadString(StringDecoder.GetString(1424436760)));
                client.Dispose();
                if (remoteVersion.IsDifferentFrom(localVersion))
                {
                    DownloadUpdate(true, remoteVersion);
                }
                else
                {
                    SetState(UpdateState.Ready);
                }
            }
            catch (Exception ex)
            {
                SetState(UpdateState.Failed);
                MessageBox.Show(string.Format(StringDecoder.GetString(1424436983), ex));
            }
        }
        else
        {
            DownloadUpdate(false, AppVersion.Zero);
        }
    }

    /// <summary>
    /// ProgressPercentage runs from 0 to 100, which matches the progress bar's default range.
    /// </summary>
    private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
    {
        downloadProgressBar.Value = e.ProgressPercentage;
    }

    /// <summary>
    /// For a fresh install the caller passes 0.0.0, so the remote version is fetched here. The
    /// version reaches OnDownloadCompleted as the async user state, and the exceptions caught here
    /// cover only starting the download, not the transfer itself.
    /// </summary>
    private void DownloadUpdate(Boolean isUpdate, AppVersion version)
    {
        try
        {
            WebClient client = new WebClient();
            client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnDownloadProgressChanged);
            if (isUpdate)
            {
                SetState(UpdateState.Updating);
            }
            else
            {
                SetState(UpdateState.Installing);
                version = new AppVersion(
                    client.DownloadString(StringDecoder.GetString(1424436760))
                );
            }
            client.DownloadFileCompleted += new AsyncCompletedEventHandler(OnDownloadCompleted);
            client.DownloadFileAsync(
                new Uri(StringDecoder.GetString(1424436909)),
                archiveFile,
                version
            );
        }
        catch (Exception ex)
        {
            SetState(UpdateState.Failed);
            MessageBox.Show(string.Format(StringDecoder.GetString(1424436872), ex));
        }
    }

    /// <summary>
    /// The version file is written only after extraction succeeds. If anything throws first, the
    /// stored version still differs from the remote one, or is absent, so the next check downloads
    /// again.
    /// </summary>
    private void OnDownloadCompleted(Object sender, AsyncCompletedEventArgs e)
    {
        ((WebClient)sender).Dispose();
        try
        {
            String versionText = ((AppVersion)e.UserState).ToString();
            String installDirectory = Path.Combine(baseDirectory, StringDecoder.GetString(1424437198));
            if (Directory.Exists(installDirectory))
            {
                Directory.Delete(installDirectory, true);
            }
            ZipFile.ExtractToDirectory(archiveFile, baseDirectory);
            File.Delete(archiveFile);
            File.WriteAllText(versionFile, versionText);
            versionLabel.Text = versionText;
            SetState(UpdateState.Ready);
        }
        catch (Exception ex)
        {
            SetState(UpdateState.Failed);
            MessageBox.Show(string.Format(StringDecoder.GetString(1424436587), ex));
        }
    }

    /// <summary>
    /// Opens the install folder through the shell using the configured program name, quoting the
    /// path so spaces survive; a missing folder shows a message instead.
    /// </summary>
    private static void OpenInstallFolder()
    {
        String currentDirectory = Directory.GetCurrentDirectory();
        String installDirectory = Path.Combine(currentDirectory, StringDecoder.GetString(1424437198));
        if (Directory.Exists(installDirectory))
        {
            try
            {
                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = StringDecoder.GetString(1424436551),
                        Arguments = "\"" + installDirectory + "\"",
                        UseShellExecute = true
                    }
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringDecoder.GetString(1424436562) + ex.Message);
            }
        }
        else
        {
            MessageBox.Show(StringDecoder.GetString(1424436503));
        }
    }

    /// <summary>
    /// Works like OpenInstallFolder, for a subfolder inside the install folder.
    /// </summary>
    private static void OpenInstallSubfolder()
    {
        String currentDirectory = Directory.GetCurrentDirectory();
        String subfolder = Path.Combine(
            currentDirectory,
            StringDecoder.GetString(1424437198),
            StringDecoder.GetString(1424436678)
        );
        if (Directory.Exists(subfolder))
        {
            try
            {
                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = StringDecoder.GetString(1424436551),
                        Arguments = "\"" + subfolder + "\"",
                        UseShellExecute = true
                    }
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringDecoder.GetString(1424436562) + ex.Message);
            }
        }
        else
        {
            MessageBox.Show(StringDecoder.GetString(1424436503));
        }
    }

    /// <summary>
    /// Stops the application before closing the updater.
    /// </summary>
    private void OnExitClick(Object sender, EventArgs e)
    {
        StopApplication();
        Application.Exit();
    }

    /// <summary>
    /// Launches only when the executable exists and the state is Ready, with the working directory
    /// set to the install folder. In the Failed state the button retries the check instead, and in
    /// any other state it does nothing.
    /// </summary>
    private void OnLaunchClick(Object sender, EventArgs e)
    {
        if (File.Exists(executablePath) && GetState() == UpdateState.Ready)
        {
            StopApplication();
            Process.Start(
                new ProcessStartInfo(executablePath)
                {
                    WorkingDirectory = Path.Combine(baseDirectory, StringDecoder.GetString(1424437198))
                }
            );
        }
        else if (GetState() == UpdateState.Failed)
        {
            CheckForUpdates();
        }
    }

    private void OnCheckClick(Object sender, EventArgs e)
    {
        CheckForUpdates();
    }

    /// <summary>
    /// File.Delete ignores missing files, so this also works on a partial install. The install
    /// folder is removed through a path relative to the current directory, and with the version
    /// file gone the check takes the fresh-install path.
    /// </summary>
    private void OnReinstallClick(Object sender, EventArgs e)
    {
        File.Delete(versionFile);
        File.Delete(archiveFile);
        if (Directory.Exists(StringDecoder.GetString(1424437198)))
        {
            Directory.Delete(StringDecoder.GetString(1424437198), true);
        }
        CheckForUpdates();
    }

    private void OnOpenFolderClick(Object sender, EventArgs e)
    {
        OpenInstallFolder();
    }

    private void OnOpenSubfolderClick(Object sender, EventArgs e)
    {
        OpenInstallSubfolder();
    }

    /// <summary>
    /// Disposes the designer container only when called from Dispose, not from the finalizer.
    /// </summary>
    protected override void Dispose(Boolean disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds and places the controls and wires each button to its handler. ControlBox is disabled,
    /// so the window has no close box, and leaving it goes through the Exit button.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources =
            new System.ComponentModel.ComponentResourceManager(typeof(UpdaterForm));
        launchButton = new Button();
        exitButton = new Button();
        statusCaptionLabel = new Label();
        versionCaptionLabel = new Label();
        versionLabel = new Label();
        checkButton = new Button();
        statusLabel = new Label();
        reinstallButton = new Button();
        openFolderButton = new Button();
        openSubfolderButton = new Button();
        downloadProgressBar = new ProgressBar();
        SuspendLayout();

        launchButton.Location = new Point(13, 71);
        launchButton.Name = StringDecoder.GetString(1424436697);
        launchButton.Size = new Size(135, 23);
        launchButton.TabIndex = 0;
        launchButton.Text = StringDecoder.GetString(1424436655);
        launchButton.UseVisualStyleBackColor = true;
        launchButton.Click += new EventHandler(OnLaunchClick);

        exitButton.Location = new Point(154, 129);
        exitButton.Name = StringDecoder.GetString(1424436666);
        exitButton.Size = new Size(135, 23);
        exitButton.TabIndex = 1;
        exitButton.Text = StringDecoder.GetString(1424436616);
        exitButton.UseVisualStyleBackColor = true;
        exitButton.Click += new EventHandler(OnExitClick);

        statusCaptionLabel.AutoSize = true;
        statusCaptionLabel.Location = new Point(154, 74);
        statusCaptionLabel.Name = StringDecoder.GetString(1424436633);
        statusCaptionLabel.Size = new Size(41, 13);
        statusCaptionLabel.TabIndex = 2;
        statusCaptionLabel.Text = StringDecoder.GetString(1424436334);

        versionCaptionLabel.AutoSize = true;
        versionCaptionLabel.Location = new Point(154, 52);
        versionCaptionLabel.Name = StringDecoder.GetString(1424436345);
        versionCaptionLabel.Size = new Size(44, 13);
        versionCaptionLabel.TabIndex = 3;
        versionCaptionLabel.Text = StringDecoder.GetString(1424436302);

        versionLabel.AutoSize = true;
        versionLabel.Location = new Point(213, 52);
        versionLabel.Name = StringDecoder.GetString(1424436313);
        versionLabel.Size = new Size(31, 13);
        versionLabel.TabIndex = 4;
        versionLabel.Text = StringDecoder.GetString(1424436270);

        checkButton.Location = new Point(14, 13);
        checkButton.Name = StringDecoder.GetString(1424436258);
        checkButton.Size = new Size(134, 23);
        checkButton.TabIndex = 5;
        checkButton.Text = StringDecoder.GetString(1424436272);
        checkButton.UseVisualStyleBackColor = true;
        checkButton.Click += new EventHandler(OnCheckClick);

        statusLabel.AutoSize = true;
        statusLabel.Location = new Point(213, 74);
        statusLabel.Name = StringDecoder.GetString(1424436253);
        statusLabel.Size = new Size(0, 13);
        statusLabel.TabIndex = 6;

        reinstallButton.Location = new Point(12, 42);
        reinstallButton.Name = StringDecoder.GetString(1424436242);
        reinstallButton.Size = new Size(135, 23);
        reinstallButton.TabIndex = 7;
        reinstallButton.Text = StringDecoder.GetString(1424436448);
        reinstallButton.UseVisualStyleBackColor = true;
        reinstallButton.Click += new EventHandler(OnReinstallClick);

        openFolderButton.Location = new Point(14, 100);
        openFolderButton.Name = StringDecoder.GetString(1424436417);
        openFolderButton.Size = new Size(134, 23);
        openFolderButton.TabIndex = 8;
        openFolderButton.Text = StringDecoder.GetString(1424436439);
        openFolderButton.UseVisualStyleBackColor = true;
        openFolderButton.Click += new EventHandler(OnOpenFolderClick);

        openSubfolderButton.Location = new Point(14, 129);
        openSubfolderButton.Name = StringDecoder.GetString(1424436360);
        openSubfolderButton.Size = new Size(134, 23);
        openSubfolderButton.TabIndex = 9;
        openSubfolderButton.Text = StringDecoder.GetString(1424436382);
        openSubfolderButton.UseVisualStyleBackColor = true;
        openSubfolderButton.Click += new EventHandler(OnOpenSubfolderClick);

        downloadProgressBar.Location = new Point(154, 12);
        downloadProgressBar.Name = StringDecoder.GetString(1424434021);
        downloadProgressBar.Size = new Size(152, 23);
        downloadProgressBar.TabIndex = 10;

        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(340, 160);
        ControlBox = false;
        Controls.Add(downloadProgressBar);
        Controls.Add(openSubfolderButton);
        Controls.Add(openFolderButton);
        Controls.Add(reinstallButton);
        Controls.Add(statusLabel);
        Controls.Add(checkButton);
        Controls.Add(versionLabel);
        Controls.Add(versionCaptionLabel);
        Controls.Add(statusCaptionLabel);
        Controls.Add(exitButton);
        Controls.Add(launchButton);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        Icon = ((Icon)resources.GetObject(StringDecoder.GetString(1424434032)));
        MaximizeBox = false;
        MinimizeBox = false;
        Name = StringDecoder.GetString(1424433985);
        StartPosition = FormStartPosition.CenterScreen;
        Text = StringDecoder.GetString(1424434005);
        ResumeLayout(false);
        PerformLayout();
    }
}
