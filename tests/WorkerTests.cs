/*
 * Runs NativeSetupWorker.exe end to end under mono with its verbs (prepare, complete, cleanup,
 * persist, relaunch, device) and checks the exit code, both output streams and the files and
 * processes left behind. Each test gets a fresh temporary root holding a target install folder and
 * a payload folder. The constructor writes a valid payload with its inventory, and tests that need
 * a bad one overwrite it. Every process a test starts is recorded in started, so Dispose can kill
 * it, wait for the holder process named in holder.json and then delete the root. WMI and device
 * data reach the program through files named by environment variables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Xunit;

// Each test starts the built program under Mono as the installer does, on a payload it writes.
public sealed class WorkerTests : IDisposable
{
    /// <summary>
    /// Folder of the test binaries, which also holds NativeSetupWorker.exe and the example data
    /// files that DeviceData names.
    /// </summary>
    private static readonly string ProgramFolder = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Relative path to content; each entry becomes a payload file and an inventory entry. The
    /// contents are ASCII, so a string's Length equals its UTF-8 byte count, which is the size the
    /// inventory records.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new Dictionary<string, string>
    {
        { "app/MegaAgent.exe", "exe" },
        { "app/resources/app.asar", "asar" },
        { "runtime/hermes-agent/hermes_cli/main.py", "print()" },
        { "runtime/hermes-agent/venv/Scripts/python.exe", "python" }
    };

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root; the "N" format
    /// gives 32 hex digits without dashes.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "worker-" + Guid.NewGuid().ToString("N"));
    private readonly List<Process> started = new List<Process>();
    private readonly string target;
    private readonly string payload;
    private readonly string control;

    public WorkerTests()
    {
        target = Path.Combine(root, "target");
        payload = Path.Combine(root, "payload");
        // The control folder lies inside target, so deleting root also removes anything the
        // program leaves there.
        control = Path.Combine(target, ".updates", "native-setup-test");
        WritePayload(null, null);
    }

    public void Dispose()
    {
        foreach (var process in started.Where(process => !process.HasExited))
        {
            process.Kill();
        }
        // With its owner gone a holder reports CLEANED and exits; it is let go before its folder.
        if (File.Exists(Path.Combine(control, "holder.json")))
        {
            // The holder's pid must be read before the recursive delete removes holder.json;
            // WaitGone gives it up to 10 seconds.
            WaitGone(HolderId());
        }
        Directory.Delete(root, true);
    }

    [Fact]
    public void PrepareReconcilesAnEarlierInstallAndSupersedesItsJournal()
    {
        var journal = EarlierInstall();
        // Not listed in the inventory, so a successful prepare is expected to remove it.
        var stale = Write("app/old/stale.txt", "stale");

        Assert.Equal(0, Prepare(null).Code);

        Assert.True(File.Exists(Path.Combine(control, "status-READY.json")));
        Assert.False(File.Exists(stale));
        Assert.False(File.Exists(journal));
    }

    [Fact]
    public void PrepareStopsTheInstalledProgramAndItsServiceFirst()
    {
        EarlierInstall();
        // Copies of sleep run from inside target (app and runtime) and from outside it; only the
        // two inside are expected to be stopped and their files deleted.
        var service = StartSleep(Path.Combine(target, "app", "service"));
        var program = StartSleep(Path.Combine(target, "runtime", "program"));
        var outside = StartSleep(Path.Combine(root, "outside", "program"));
        var repository = Path.Combine(root, "wmi.json");
        var services = new[] { new { Name = "MegaAgentService", ProcessId = service.Id, State = "Running" } };
        // Maps namespace root\cimv2 to class Win32_Service, the shape the WMI searcher reads from
        // the file named by WMI_REPOSITORY, so the service named MegaAgentService resolves to the
        // first sleep's pid.
        File.WriteAllText(repository, Json.Serialize(new Dictionary<string, object> { { @"root\cimv2", new { Win32_Service = services } } }));

        Assert.Equal(0, Prepare(new Dictionary<string, string> { { "WMI_REPOSITORY", repository } }).Code);

        Assert.True(service.WaitForExit(5000));
        Assert.True(program.WaitForExit(5000));
        Assert.False(outside.HasExited);
        Assert.False(File.Exists(Path.Combine(target, "app", "service")));
        Assert.False(File.Exists(Path.Combine(target, "runtime", "program")));
    }

    [Fact]
    public void CompleteWritesTheDefaultsAndReleasesTheHolder()
    {
        EarlierInstall();
        Assert.Equal(0, Prepare(null).Code);
        // Read before complete runs, because complete is expected to remove the control folder and
        // holder.json with it.
        var holder = HolderId();
        CopyPayloadIn();
        // Written at the target root with deviceType tablet; the copy under data/desktop-user-data
        // is expected to keep apiBase, gain schemaVersion 1 and carry deviceType desktop.
        Write("site-config.json", "{\"apiBase\":\"https://example.test\",\"deviceType\":\"tablet\"}");
        var auth = Write("data/desktop-user-data/ai-znt-auth.json", "{\"token\":\"t\",\"deviceType\":\"tablet\"}");

        Assert.Equal(0, Run(null, "complete", "--control", control).Code);

        Assert.False(Directory.Exists(control));
        // GetProcessById throws ArgumentException when no process has that id, so this asserts
        // that the holder has exited.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(holder));
        Assert.False(Directory.Exists(Path.Combine(target, ".updates", "transaction-files-1a")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(target, "data", "hermes-home", "config.yaml")).Trim());
        var site = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(target, "data", "desktop-user-data", "site-config.json")));
        Assert.Equal("https://example.test", site["apiBase"]);
        // JavaScriptSerializer turns a small JSON integer into an int, so the int 1 compares
        // equal.
        Assert.Equal(1, site["schemaVersion"]);
        Assert.Equal("desktop", site["deviceType"]);
        Assert.Equal("{\"token\":\"t\"}", File.ReadAllText(auth));
    }

    [Fact]
    public void CleanupAfterPrepareRemovesTheControlFolder()
    {
        Assert.Equal(0, Prepare(null).Code);

        Assert.Equal(0, Run(null, "cleanup", "--control", control).Code);

        Assert.False(Directory.Exists(control));
    }

    [Fact]
    public void PersistWritesTheUserEnvironment()
    {
        CopyPayloadIn();
        var home = Path.Combine(root, "home");

        Assert.Equal(0, Run(new Dictionary<string, string> { { "HOME", home } }, "persist", "--target", target).Code);

        // Mono keeps the user registry under $HOME/.mono/registry; pointing HOME at the temporary
        // root keeps persist from touching the real one.
        var values = XDocument.Load(Path.Combine(home, ".mono", "registry", "CurrentUser", "environment", "values.xml")).Root.Elements("value")
            .ToDictionary(value => (string)value.Attribute("name"), value => value.Value);
        Assert.Equal(new Dictionary<string, string>
        {
            { "MEGA_AGENT_STUDIO_ROOT", target },
            { "MEGA_AGENT_ROOT", target },
            { "HERMES_HOME", Path.Combine(target, "data", "hermes-home") },
            { "HERMES_DESKTOP_HERMES_ROOT", Path.Combine(target, "runtime", "hermes-agent") },
            { "HERMES_DESKTOP_USER_DATA_DIR", Path.Combine(target, "data", "desktop-user-data") },
            { "HERMES_DESKTOP_CWD", Path.Combine(target, "workspace") }
        }, values);
    }

    [Fact]
    public void RelaunchWaitsForTheOwnerThenStartsTheInstaller()
    {
        var installer = Path.Combine(root, "installer.sh");
        // The script writes its arguments to a temporary file and then renames it, so the poll
        // below never reads a half-written .args file.
        File.WriteAllText(installer, "#!/bin/sh\necho \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
        Process.Start("chmod", "+x " + installer).WaitForExit();
        // The owner lives about 1 second; relaunch is expected to return only after it has exited.
        var owner = Start("sleep", "1");

        Assert.Equal(0, Run(null, "relaunch", "--installer", installer, "--target", target, "--owner-pid", owner.Id.ToString(), "--update").Code);

        Assert.True(owner.HasExited);
        var arguments = installer + ".args";
        // The installer runs apart from the worker, so its output file is polled for up to 100 ×
        // 100 ms = 10 seconds.
        for (var waited = 0; !File.Exists(arguments) && waited < 100; waited++)
        {
            Thread.Sleep(100);
        }
        Assert.Equal("/ALLUSERS /SP- /NORESTART /DIR=" + target + " --update --studio-root " + target, File.ReadAllText(arguments).Trim());
    }

    [Fact]
    public void DeviceReportsTheUsbDriveAndThePhysicalAdapters()
    {
        var result = Run(DeviceData("devices-example.txt"), "device", "--target", target);

        Assert.Equal(0, result.Code);
        var report = Json.Deserialize<Dictionary<string, object>>(result.Output);
        var disk = (Dictionary<string, object>)report["disk"];
        Assert.Equal("Example Portable SSD", disk["model"]);
        Assert.Equal("SCSI", disk["interfaceType"]);
        Assert.Equal("0123456789AB", disk["serialNumber"]);
        // 500107862016 exceeds int.MaxValue (2147483647), so JavaScriptSerializer gives a long and
        // the expected value must be a long literal.
        Assert.Equal(500107862016L, disk["sizeBytes"]);
        // The device chain from the disk up to the tree root, in the order given by
        // devices-example.txt.
        Assert.Equal(new[]
        {
            @"SCSI\DISK&VEN_EXAMPLE&PROD_PORTABLE_SSD\7&1A2B3C4D&0&000000",
            @"USB\VID_0781&PID_5583\0123456789AB",
            @"USB\ROOT_HUB30\4&2B1C3D4E&0&0",
            @"PCI\VEN_8086&DEV_A36D\3&11583659&0&A0",
            @"HTREE\ROOT\0"
        }, ((ArrayList)disk["pnpDeviceIds"]).Cast<string>());
        var adapters = ((ArrayList)report["adapters"]).Cast<Dictionary<string, object>>().Select(adapter => adapter["name"] + " " + adapter["status"]);
        Assert.Equal(new[] { "Ethernet Up", "Wi-Fi 7" }, adapters);
        Assert.Equal("4C4C4544-0042-3510-8051-B4C04F564E31", report["systemUuid"]);
    }

    [Fact]
    public void DeviceFindsNoUsbDriveWithoutAUsbAncestorAndRefusesARelativeTarget()
    {
        var devices = Path.Combine(root, "devices.txt");
        // Each line pairs a device id with its parent id, tab-separated; the disk's chain here
        // ends at a PCI device with an empty parent, so no USB id appears in it.
        File.WriteAllText(devices, "SCSI\\DISK&VEN_EXAMPLE&PROD_PORTABLE_SSD\\7&1A2B3C4D&0&000000\tPCI\\VEN_8086&DEV_2822\\3&0\nPCI\\VEN_8086&DEV_2822\\3&0\t\n");

        var result = Run(DeviceData(devices), "device", "--target", target);
        Assert.Equal(0, result.Code);
        Assert.Null(Json.Deserialize<Dictionary<string, object>>(result.Output)["disk"]);

        // "folder/file" is relative, so it has no drive root, and the worker is expected to exit
        // with code 1.
        result = Run(DeviceData(devices), "device", "--target", "folder/file");
        Assert.Equal(1, result.Code);
        Assert.Equal("The target path has no drive root.", result.Error.Trim());
    }

    [Fact]
    public void APayloadWhoseIdDoesNotMatchItsInventoryIsRefused()
    {
        // 64 hex characters have the length of a SHA-256 id but do not match the hash of the
        // inventory.
        WritePayload(null, new string('a', 64));

        var result = Prepare(null);

        Assert.Equal(1, result.Code);
        var line = Assert.Single(result.Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        Assert.StartsWith("ERROR ", line);
        // The line is "ERROR " followed by the message as hex UTF-8 bytes, two digits per byte; a
        // line "ERROR 4142" gives (10 − 6) / 2 = 2 bytes, 0x41 and 0x42.
        var bytes = Enumerable.Range(0, (line.Length - 6) / 2).Select(index => Convert.ToByte(line.Substring(6 + index * 2, 2), 16)).ToArray();
        Assert.Equal("Installation inventory identity mismatch.", Encoding.UTF8.GetString(bytes));
        Assert.Equal("Installation inventory identity mismatch.", result.Error.Trim());
    }

    [Fact]
    public void AnUnsafeInventoryPathIsRefused()
    {
        // The entry goes into the inventory only, with no file written; its ".." would leave the
        // target folder.
        WritePayload("app/../outside.txt", null);

        var result = Prepare(null);

        Assert.Equal(1, result.Code);
        Assert.Equal("Unsafe installation path: app/../outside.txt", result.Error.Trim());
    }

    [Fact]
    public void AFolderWithNoEarlierInstallIsRefusedAsTarget()
    {
        // The target has no build-info.json or .updates journal; the test also checks that the
        // refused folder's own file survives.
        var notes = Write("notes.txt", "mine");

        var result = Prepare(null);

        Assert.Equal(1, result.Code);
        Assert.Equal("The selected directory is not an existing Mega Agent Studio installation.", result.Error.Trim());
        Assert.True(File.Exists(notes));
    }

    // The payload's files, its inventory and its build-info.json, the id computed as the program
    // computes it unless one is given.
    private void WritePayload(string extraPath, string payloadId)
    {
        var entries = new List<Dictionary<string, object>>();
        using (var sha = SHA256.Create())
        {
            foreach (var file in Files)
            {
                var full = Path.Combine(payload, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllText(full, file.Value);
                // Lowercase hex SHA-256 of the file content, the form the inventory stores.
                var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(file.Value))).Replace("-", "").ToLowerInvariant();
                entries.Add(new Dictionary<string, object> { { "path", file.Key }, { "size", file.Value.Length }, { "sha256", hash } });
            }
            if (extraPath != null)
            {
                entries.Add(new Dictionary<string, object> { { "path", extraPath }, { "size", 0 }, { "sha256", new string('0', 64) } });
            }
            // Each entry becomes "path\0size\0sha256\n"; ordinal sorting makes the id independent
            // of dictionary order, e.g. "app/MegaAgent.exe" sorts before "app/resources/app.asar"
            // because 'M' (0x4D) is below 'r' (0x72).
            var lines = entries.Select(entry => entry["path"] + "\0" + entry["size"] + "\0" + entry["sha256"] + "\n").OrderBy(line => line, StringComparer.Ordinal);
            // A given id is kept even when it does not match, which is how the mismatch test
            // builds its payload.
            payloadId = payloadId ?? BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Concat(lines)))).Replace("-", "").ToLowerInvariant();
        }
        File.WriteAllText(Path.Combine(payload, "payload-files.json"), Json.Serialize(new { schemaVersion = 2, layoutVersion = 1, arch = "x64", payloadId, files = entries }));
        // build-info.json carries the same payloadId as the inventory.
        File.WriteAllText(Path.Combine(payload, "build-info.json"), Json.Serialize(new { payloadId, releaseVersion = "1.2.3", stampCommit = "0123abc", updaterProtocol = 2 }));
    }

    private void CopyPayloadIn()
    {
        // Puts the payload files and both JSON files into target, as if the update had already
        // been copied in, before complete or persist runs.
        foreach (var file in Files.Keys.Concat(new[] { "payload-files.json", "build-info.json" }))
        {
            var destination = Path.Combine(target, file);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(Path.Combine(payload, file), destination, true);
        }
    }

    // An earlier install with a pending journal whose backup folder exists; returns the journal.
    private string EarlierInstall()
    {
        Write("build-info.json", "{}");
        Directory.CreateDirectory(Path.Combine(target, ".updates", "transaction-files-1a"));
        // The journal names the backup folder created just above, which complete is expected to
        // remove.
        return Write(".updates/transaction.json", "{\"schemaVersion\":2,\"backup\":\"transaction-files-1a\"}");
    }

    private string Write(string relative, string content)
    {
        var path = Path.Combine(target, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    private Dictionary<string, string> DeviceData(string devices)
    {
        return new Dictionary<string, string>
        {
            { "WMI_REPOSITORY", Path.Combine(ProgramFolder, "wmi-example.json") },
            { "CFGMGR32_DEVICES", Path.Combine(ProgramFolder, devices) }
        };
    }

    private (int Code, string Output, string Error) Prepare(Dictionary<string, string> environment)
    {
        // Prepare needs a live owner pid; a 60-second sleep lasts for the test and is killed in
        // Dispose if it is still running.
        var owner = Start("sleep", "60");
        return Run(environment, "prepare", "--target", target, "--control", control, "--inventory", Path.Combine(payload, "payload-files.json"),
            "--build", Path.Combine(payload, "build-info.json"), "--owner-pid", owner.Id.ToString());
    }

    private Process StartSleep(string copy)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(copy));
        // Copying the sleep binary makes the process run from an executable at the given path,
        // inside or outside target.
        File.Copy("/usr/bin/sleep", copy);
        return Start(copy, "60");
    }

    private Process Start(string program, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
        started.Add(process);
        return process;
    }

    private static (int Code, string Output, string Error) Run(Dictionary<string, string> environment, params string[] args)
    {
        // Each argument is wrapped in double quotes so that paths containing spaces stay single
        // arguments.
        var startInfo = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(ProgramFolder, "NativeSetupWorker.exe") }.Concat(args).Select(arg => "\"" + arg + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var variable in environment ?? new Dictionary<string, string>())
        {
            startInfo.EnvironmentVariables[variable.Key] = variable.Value;
        }
        using (var process = Process.Start(startInfo))
        {
            // Standard error is drained asynchronously while standard output is read to its end,
            // so a full pipe buffer on either stream cannot stall the child while the test waits
            // on the other.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }
    }

    private int HolderId()
    {
        // The pid is a small JSON integer, which JavaScriptSerializer gives as an int, so the cast
        // holds.
        return (int)Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(control, "holder.json")))["pid"];
    }

    private static void WaitGone(int id)
    {
        try
        {
            // GetProcessById throws ArgumentException when the process is already gone, which the
            // catch treats as done; otherwise it waits up to 100 × 100 ms = 10 seconds.
            using (var process = Process.GetProcessById(id))
            {
                for (var waited = 0; !process.HasExited && waited < 100; waited++)
                {
                    Thread.Sleep(100);
                }
            }
        }
        catch (ArgumentException)
        {
        }
    }
}
