/*
 * Drives UpdaterForm end to end on a Unix-like system. Each test gets its own temporary folder as
 * the current directory, a loopback UpdateServer, a shell opener that records its arguments, and
 * cache entries. Those entries map file names, URLs, the opener and a process name to known
 * values, while most ids get their own digits, so control names and message texts equal those
 * digits. Buttons are clicked by name, and background work is awaited with Pump. A 50 ms timer
 * closes each message box and keeps its text for MessageShownBy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

public class UpdaterFormTests : IDisposable
{
    /// <summary>
    /// Control names: each id maps to its own digits, and Click looks the control up by that text.
    /// </summary>
    private const Int32 CheckButton = 1424436258;
    private const Int32 ReinstallButton = 1424436242;
    private const Int32 LaunchButton = 1424436697;
    private const Int32 OpenFolderButton = 1424436417;
    private const Int32 OpenSubfolderButton = 1424436360;
    private const Int32 ExitButton = 1424436666;

    private readonly String folder;
    private readonly String installFolder;
    private readonly String versionFile;
    private readonly String processName;
    private readonly UpdateServer server = new UpdateServer();
    private readonly UpdaterForm form;
    /// <summary>
    /// Ticks on the UI thread, also inside a message box's modal loop, so a box opened by a click
    /// is closed while that click is still running.
    /// </summary>
    private readonly Timer messageBoxCloser = new Timer { Interval = 50 };
    /// <summary>
    /// Text of the last message box closed; MessageShownBy clears it first.
    /// </summary>
    private String message;

    public UpdaterFormTests()
    {
        // A GUID per test keeps the files of separate tests apart.
        folder = Path.Combine(Path.GetTempPath(), "Security test " + Guid.NewGuid().ToString("N"));
        installFolder = Path.Combine(folder, "app");
        versionFile = Path.Combine(folder, "version.txt");
        // Eleven characters, "upd" plus eight hex digits, unique so that IsProcessRunning can only
        // match the copy this test starts.
        processName = "upd" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Directory.CreateDirectory(folder);
        // The form's file names are relative, so the current directory decides that version.txt,
        // update.zip and app land in folder.
        Directory.SetCurrentDirectory(folder);
        String opener = Path.Combine(folder, "opener");
        // Writes the argument count and the first argument, one per line, to opened.txt, which
        // OpenedBy reads.
        File.WriteAllText(opener, "#!/bin/sh\nprintf '%s\\n' \"$#\" \"$1\" > \"" + folder + "/opened.txt\"\n");
        MakeExecutable(opener);

        // Ids whose text the tests only compare, such as button names, labels and messages, each
        // become their own digits.
        HiddenStrings.SetOwnDigits(
            1424436697, 1424436655, 1424436666, 1424436616, 1424436633, 1424436334, 1424436345, 1424436302,
            1424436313, 1424436270, 1424436258, 1424436272, 1424436253, 1424436242, 1424436448, 1424436417,
            1424436439, 1424436360, 1424436382, 1424434021, 1424434032, 1424433985, 1424434005, 1424437203,
            1424437182, 1424437129, 1424436844, 1424436806, 1424436743, 1424436983, 1424436872, 1424436587,
            1424436562, 1424436503);
        // Values the form's paths depend on: the version format, relative file and folder names,
        // this server's URLs, the opener script and the process name.
        HiddenStrings.Set(1424433979, "{0}.{1}.{2}");
        HiddenStrings.Set(1424437230, "version.txt");
        HiddenStrings.Set(1424437240, "update.zip");
        HiddenStrings.Set(1424437198, "app");
        HiddenStrings.Set(1424437184, "program");
        HiddenStrings.Set(1424436678, "data");
        HiddenStrings.Set(1424436760, server.Url + "version");
        HiddenStrings.Set(1424436909, server.Url + "update.zip");
        HiddenStrings.Set(1424436551, opener);
        HiddenStrings.Set(1424436855, processName);

        // Shown without a modal loop, so the test thread can click and then pump messages itself.
        form = new UpdaterForm();
        form.Show();
        messageBoxCloser.Tick += CloseMessageBox;
        messageBoxCloser.Start();
    }

    public void Dispose()
    {
        // The timer and form go first, then the server; the current directory leaves folder before
        // the folder is deleted recursively.
        messageBoxCloser.Dispose();
        form.Dispose();
        server.Dispose();
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(folder, true);
    }

    [Fact]
    public void CheckInstallsAfreshWithoutAVersionFile()
    {
        Click(CheckButton);
        // Without version.txt, the check installs in the background; pumping lets it finish or
        // time out.
        Pump(() => form.GetState() != UpdateState.Installing);

        // A fresh install ends Ready, with the server's version saved and shown, the progress bar
        // full, the program unpacked and update.zip deleted.
        Assert.Equal(UpdateState.Ready, form.GetState());
        Assert.Equal("2.0.0", File.ReadAllText(versionFile));
        Assert.Equal("2.0.0", form.Controls["1424436313"].Text);
        Assert.Equal(100, ((ProgressBar)form.Controls["1424434021"]).Value);
        Assert.True(File.Exists(Path.Combine(installFolder, "program")));
        Assert.False(File.Exists(Path.Combine(folder, "update.zip")));
    }

    [Fact]
    public void CheckWithTheServersVersionDownloadsNothing()
    {
        File.WriteAllText(versionFile, "2.0.0");

        // Versions match, so the test expects Ready right after Click, with no pumping and no
        // archive request.
        Click(CheckButton);

        Assert.Equal(UpdateState.Ready, form.GetState());
        Assert.Equal("2.0.0", form.Controls["1424436313"].Text);
        Assert.Equal(0, server.ArchiveRequests);
    }

    [Fact]
    public void CheckInstallsAnotherVersionOverTheExistingInstall()
    {
        File.WriteAllText(versionFile, "1.0.0");
        // An old install, so the update must overwrite its program.
        ExtractArchive(UpdateServer.MakeArchive("old"));

        Click(CheckButton);
        // Right after Click, the download is still running in the background.
        Assert.Equal(UpdateState.Updating, form.GetState());
        Pump(() => form.GetState() != UpdateState.Updating);

        Assert.Equal(UpdateState.Ready, form.GetState());
        Assert.Equal("2.0.0", File.ReadAllText(versionFile));
        // The "# new" marker shows that the new archive replaced the old program.
        Assert.Contains("# new", File.ReadAllText(Path.Combine(installFolder, "program")));
    }

    [Fact]
    public void AServerThatCannotBeReachedFails()
    {
        // Closing the listener makes every request fail.
        server.Dispose();

        // Without version.txt the failure shows one message; with a version file it shows a
        // different one.
        Assert.Equal("1424436872", MessageShownBy(() => Click(CheckButton)));
        Assert.Equal(UpdateState.Failed, form.GetState());

        File.WriteAllText(versionFile, "1.0.0");
        Assert.Equal("1424436983", MessageShownBy(() => Click(CheckButton)));
        Assert.Equal(UpdateState.Failed, form.GetState());
    }

    [Fact]
    public void AnArchiveThatCannotBeUnpackedFails()
    {
        // Three bytes that are not a zip archive, so unpacking fails after the download.
        server.Archive = new Byte[] { 1, 2, 3 };

        Assert.Equal("1424436587", MessageShownBy(() => Click(CheckButton)));
        Assert.Equal(UpdateState.Failed, form.GetState());
    }

    [Fact]
    public void ReinstallClearsTheInstallAndInstallsAfresh()
    {
        // A matching version, a leftover update.zip and a stale file: reinstall must still
        // download once, empty the install folder and remove the leftover archive.
        File.WriteAllText(versionFile, "2.0.0");
        File.WriteAllText(Path.Combine(folder, "update.zip"), "partial");
        Directory.CreateDirectory(installFolder);
        File.WriteAllText(Path.Combine(installFolder, "stale.txt"), "stale");

        Click(ReinstallButton);
        Pump(() => form.GetState() != UpdateState.Installing);

        Assert.Equal(UpdateState.Ready, form.GetState());
        Assert.Equal(1, server.ArchiveRequests);
        Assert.False(File.Exists(Path.Combine(installFolder, "stale.txt")));
        Assert.True(File.Exists(Path.Combine(installFolder, "program")));
        Assert.False(File.Exists(Path.Combine(folder, "update.zip")));
    }

    [Fact]
    public void LaunchStopsTheProgramAndStartsItInTheInstallFolder()
    {
        ExtractArchive(UpdateServer.MakeArchive("new"));
        MakeExecutable(Path.Combine(installFolder, "program"));
        // A process named processName, which Launch must end.
        Process running = StartNamedProcess();
        form.SetState(UpdateState.Ready);

        Click(LaunchButton);

        // Launch must end that process within 5 seconds.
        Assert.True(running.WaitForExit(5000));
        String launched = Path.Combine(installFolder, "launched.txt");
        // The script may have created launched.txt without writing to it yet, so the wait requires
        // text; the pwd output then proves the program ran in the install folder.
        Pump(() => File.Exists(launched) && File.ReadAllText(launched).Length > 0);
        Assert.Equal(installFolder, File.ReadAllText(launched).Trim());
    }

    [Fact]
    public void LaunchChecksAgainWhenFailedAndDoesNothingOtherwise()
    {
        File.WriteAllText(versionFile, "2.0.0");
        // While installing, Launch leaves the state alone.
        form.SetState(UpdateState.Installing);
        Click(LaunchButton);
        Assert.Equal(UpdateState.Installing, form.GetState());

        form.SetState(UpdateState.Failed);
        // When failed, Launch checks again; with version.txt matching the server, this ends in
        // Ready.
        Click(LaunchButton);
        Assert.Equal(UpdateState.Ready, form.GetState());
    }

    [Fact]
    public void OpenFolderOpensTheInstallFolderOrSaysItIsMissing()
    {
        // A missing install folder gives this message instead of an opener call.
        Assert.Equal("1424436503", MessageShownBy(() => Click(OpenFolderButton)));

        Directory.CreateDirectory(installFolder);
        Assert.Equal(installFolder, OpenedBy(OpenFolderButton));
    }

    [Fact]
    public void OpenSubfolderOpensTheDataFolderOrSaysItIsMissing()
    {
        Directory.CreateDirectory(installFolder);
        // The same message appears when only the data folder is missing.
        Assert.Equal("1424436503", MessageShownBy(() => Click(OpenSubfolderButton)));

        Directory.CreateDirectory(Path.Combine(installFolder, "data"));
        Assert.Equal(Path.Combine(installFolder, "data"), OpenedBy(OpenSubfolderButton));
    }

    [Fact]
    public void ExitStopsTheProgramAndCloses()
    {
        Process running = StartNamedProcess();

        // Exit must end the named process and hide the form.
        Click(ExitButton);

        Assert.True(running.WaitForExit(5000));
        Assert.False(form.Visible);
    }

    /// <summary>
    /// PerformClick raises Click synchronously, so the handler's synchronous work is done when this
    /// returns.
    /// </summary>
    private void Click(Int32 buttonName)
    {
        ((Button)form.Controls[buttonName.ToString()]).PerformClick();
    }

    // The one argument that the folder opener got.
    private String OpenedBy(Int32 buttonName)
    {
        String opened = Path.Combine(folder, "opened.txt");
        Click(buttonName);
        // Waits for both lines, since the opener runs as a separate process and may still be
        // writing.
        Pump(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2);
        String[] lines = File.ReadAllLines(opened);
        // Deleted so that the next call waits for a fresh file.
        File.Delete(opened);
        // The first line is the argument count, so exactly one argument was passed.
        Assert.Equal("1", lines[0]);
        return lines[1];
    }

    // The text of the message box that the action shows; every message box is closed as soon as it is up.
    private String MessageShownBy(Action action)
    {
        // Cleared so that a message from an earlier action is not mistaken for this one.
        message = null;
        action();
        Pump(() => message != null);
        return message;
    }

    private void CloseMessageBox(Object sender, EventArgs e)
    {
        foreach (Form open in Application.OpenForms)
        {
            // Only a message box form has this private field; other forms, such as UpdaterForm,
            // are skipped.
            FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (text != null)
            {
                message = (String)text.GetValue(open);
                open.Close();
                // Stops after closing one form, so the loop never continues over the changed form
                // list; any further box waits for the next tick.
                return;
            }
        }
    }

    private void ExtractArchive(Byte[] archive)
    {
        String path = Path.Combine(folder, "setup.zip");
        // Extracting into folder puts the app/ entries into installFolder.
        File.WriteAllBytes(path, archive);
        System.IO.Compression.ZipFile.ExtractToDirectory(path, folder);
        File.Delete(path);
    }

    private static void Pump(Func<Boolean> done)
    {
        // Waits 30 seconds at most; the final assertion reports a timeout if done is still false.
        DateTime end = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < end)
        {
            // Runs queued messages and timer ticks, so the form's callbacks and message boxes make
            // progress on this thread.
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done(), "timed out");
    }

    // A copy of sleep under a name of this test's own, which no other process has.
    private Process StartNamedProcess()
    {
        String path = Path.Combine(folder, processName);
        // A copy, so the process runs under the unique name instead of sleep.
        File.Copy("/bin/sleep", path);
        MakeExecutable(path);
        // Sleeps 60 seconds, long enough for the form to end it first.
        Process process = Process.Start(new ProcessStartInfo(path, "60") { UseShellExecute = false });
        // Waits until the form's own check sees the process, so the test does not click before the
        // process exists.
        Pump(() => UpdaterForm.IsProcessRunning(processName));
        return process;
    }

    private static void MakeExecutable(String path)
    {
        // Waits for chmod, so the file is executable before it is started.
        Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\"") { UseShellExecute = false }).WaitForExit();
    }
}
