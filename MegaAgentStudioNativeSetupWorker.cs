/*
 * A Windows command-line helper that runs the install-side steps for a program directory. Main
 * dispatches on the first argument. Prepare checks the payload inventory and the target, creates a
 * control directory under the target's .updates folder, and starts a second copy of this
 * executable in hold mode. Hold locks the target, stops processes running from it, deletes program
 * files the inventory does not list, and then waits. Complete and cleanup reach the waiting holder
 * only through files in the control directory: holder.json, a command file, and
 * status-<phase>.json files, each written atomically.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;

internal static class MegaAgentStudioNativeSetupWorker {
  /// <summary>
  /// Encoding without a byte order mark preamble, used for every JSON file read or written, the
  /// command file and console output.
  /// </summary>
  static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
  /// <summary>
  /// The raised length limit lets large inventories deserialize; nested JSON objects arrive as
  /// Dictionary&lt;string, object&gt;.
  /// </summary>
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
  /// <summary>
  /// Top-level names that ProgramPath accepts; every other inventory path must sit under app/,
  /// runtime/ or launcher/.
  /// </summary>
  static readonly HashSet<string> RootFiles = new HashSet<string>(StringComparer.Ordinal) { "build-info.json", "update-channel.json", "payload-files.json", "site-config.json", "README.md", "Mega Agent Studio.exe", "Mega Agent Studio.cmd", "Repair Mega Agent Studio.exe", "Repair Mega Agent Studio.cmd" };
  /// <summary>
  /// Entries kept in Payload.Files but left out of the payload id hash. build-info.json carries
  /// that id itself, so it could not be part of its own hash.
  /// </summary>
  static readonly HashSet<string> Metadata = new HashSet<string>(StringComparer.Ordinal) { "build-info.json", "update-channel.json", "payload-files.json", "launcher/payload-files.json", "runtime/hermes-agent/.hermes-bootstrap-complete" };
  /// <summary>
  /// Checked for presence in the inventory when it is loaded, and checked for exact size on disk
  /// before completion.
  /// </summary>
  static readonly string[] RequiredFiles = { "app/MegaAgent.exe", "app/resources/app.asar", "runtime/hermes-agent/hermes_cli/main.py", "runtime/hermes-agent/venv/Scripts/python.exe" };

  /// <summary>
  /// Files maps forward-slash relative paths to expected byte sizes, ignoring case, so
  /// ReconcileProgramFiles can match on-disk names that differ only in case. Bytes and LargestFile
  /// feed CheckSpace.
  /// </summary>
  internal sealed class Payload { internal string PayloadId; internal string Version; internal string Commit; internal readonly Dictionary<string, long> Files = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase); internal long Bytes; internal long LargestFile; }

  static Dictionary<string, object> ReadObject(string filename) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(filename, Utf8)); }
  /// <summary>
  /// Rejects a missing key, a non-string value or a blank string, and names the key in the error.
  /// </summary>
  static string Text(Dictionary<string, object> value, string name) { object item; if (!value.TryGetValue(name, out item) || !(item is string) || String.IsNullOrWhiteSpace((string)item)) { throw new InvalidDataException("Missing installation identity: " + name); } return (string)item; }
  /// <summary>
  /// Accepts only the boxed numeric types the serializer produces. Rejects negatives, fractions
  /// (1.5 truncates to 1, which differs) and values above 2^53−1, the largest integer a double
  /// holds exactly. A value of 10.0 passes as 10.
  /// </summary>
  static long Number(Dictionary<string, object> value, string name) { object item; if (!value.TryGetValue(name, out item) || !(item is int || item is long || item is decimal)) { throw new InvalidDataException("Invalid installation number: " + name); } decimal number = Convert.ToDecimal(item, CultureInfo.InvariantCulture); if (number < 0 || Decimal.Truncate(number) != number || number > 9007199254740991L) { throw new InvalidDataException("Invalid installation number: " + name); } return (long)number; }
  /// <summary>
  /// Validates an inventory path and returns it unchanged. It needs forward slashes, no
  /// Windows-invalid or control characters, and no empty, dot, trailing-dot or trailing-space
  /// segments. Reserved device names are refused even with an extension, such as "nul.txt". Any
  /// .git or .env segment is refused, and .env.* is allowed only when it ends in example, sample or
  /// template: "runtime/.env.local" fails, "runtime/.env.example" passes.
  /// </summary>
  static string ProgramPath(string relative) { if (String.IsNullOrEmpty(relative) || relative.IndexOf('\\') >= 0 || Regex.IsMatch(relative, "[<>:\"|?*\\x00-\\x1f]")) { throw new InvalidDataException("Unsafe installation path: " + relative); } foreach (string part in relative.Split('/')) { if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || Regex.IsMatch(part, "^(con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\\.|$)", RegexOptions.IgnoreCase) || Regex.IsMatch(part, "^(\\.git|\\.env)$", RegexOptions.IgnoreCase) || (part.StartsWith(".env.", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(part, "^\\.env\\..*(example|sample|template)$", RegexOptions.IgnoreCase))) { throw new InvalidDataException("Unsafe installation path: " + relative); } } if (!RootFiles.Contains(relative) && !Regex.IsMatch(relative, "^(app|runtime|launcher)/")) { throw new InvalidDataException("Unknown installation program path: " + relative); } return relative; }

  /// <summary>
  /// Walks from the full path up to the drive root, where GetDirectoryName returns null, and
  /// rejects any existing component that is a reparse point. Missing components are skipped, so the
  /// check also works on paths that are about to be created.
  /// </summary>
  internal static void AssertPlainPath(string filename) { string full = Path.GetFullPath(filename); for (string cursor = full; !String.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor)) { FileAttributes attributes; try { attributes = File.GetAttributes(cursor); } catch (FileNotFoundException) { continue; } catch (DirectoryNotFoundException) { continue; } if ((attributes & FileAttributes.ReparsePoint) != 0) { throw new InvalidDataException("Installation paths must not contain links: " + cursor); } } }
  /// <summary>
  /// Builds a Payload from the inventory and build files and proves that the inventory matches its
  /// own payload id. Any mismatch throws InvalidDataException before any change is made to disk.
  /// </summary>
  internal static Payload LoadPayload(string inventoryFile, string buildFile) {
    AssertPlainPath(inventoryFile); AssertPlainPath(buildFile);
    Dictionary<string, object> inventory = ReadObject(inventoryFile), build = ReadObject(buildFile);
    // Only one combination of formats is accepted: inventory schema 2, layout 1, x64, and updater
    // protocol 2.
    if (Number(inventory, "schemaVersion") != 2 || Number(inventory, "layoutVersion") != 1 || Text(inventory, "arch") != "x64" || Number(build, "updaterProtocol") != 2) { throw new InvalidDataException("Unsupported installation payload."); }
    Payload payload = new Payload { PayloadId = Text(inventory, "payloadId"), Version = Text(build, "releaseVersion"), Commit = Text(build, "stampCommit") };
    // The id must be 64 lowercase hex characters and must be identical in both files.
    if (!Regex.IsMatch(payload.PayloadId, "^[a-f0-9]{64}$") || Text(build, "payloadId") != payload.PayloadId) { throw new InvalidDataException("Installation target identity mismatch."); }
    object fileArray;
    if (!inventory.TryGetValue("files", out fileArray) || !(fileArray is ArrayList || fileArray is object[])) { throw new InvalidDataException("Missing installation inventory."); }
    // Ordinal ordering makes the hash input independent of the order of the inventory array.
    SortedDictionary<string, string> entries = new SortedDictionary<string, string>(StringComparer.Ordinal);
    foreach (object item in (IEnumerable)fileArray) {
      Dictionary<string, object> value = item as Dictionary<string, object>;
      if (value == null) { throw new InvalidDataException("Invalid installation inventory entry."); }
      string relative = ProgramPath(Text(value, "path")); long size = Number(value, "size"); string sha = Text(value, "sha256");
      if (!Regex.IsMatch(sha, "^[a-f0-9]{64}$") || payload.Files.ContainsKey(relative) || relative == "payload-files.json" || relative == "launcher/payload-files.json" || Regex.IsMatch(relative, "^runtime/(?:.+/)?__pycache__/[^/]+\\.py[co]$")) { throw new InvalidDataException("Invalid installation inventory entry: " + relative); }
      // The checked sum throws OverflowException rather than wrapping. Each hash line has the form
      // path NUL size NUL sha LF, for example "app/a.txt\0" + "12\0" + sha + "\n".
      payload.Files.Add(relative, size); payload.Bytes = checked(payload.Bytes + size); payload.LargestFile = Math.Max(payload.LargestFile, size); if (!Metadata.Contains(relative)) { entries.Add(relative, relative + "\0" + size.ToString(CultureInfo.InvariantCulture) + "\0" + sha + "\n"); }
    }
    // SHA-256 runs over all lines in sorted order, and the lowercase hex digest must equal
    // PayloadId. This binds the id to every non-metadata path, size and content hash.
    using (SHA256 sha = SHA256.Create()) { foreach (string line in entries.Values) { byte[] bytes = Utf8.GetBytes(line); sha.TransformBlock(bytes, 0, bytes.Length, bytes, 0); } sha.TransformFinalBlock(new byte[0], 0, 0); if (BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() != payload.PayloadId) { throw new InvalidDataException("Installation inventory identity mismatch."); } }
    foreach (string required in RequiredFiles) { if (!payload.Files.ContainsKey(required)) { throw new InvalidDataException("Full installation is missing: " + required); } }
    // Both inventory locations get the real inventory file size, so reconciliation keeps them.
    // They are not added to Bytes.
    payload.Files["payload-files.json"] = new FileInfo(inventoryFile).Length; payload.Files["launcher/payload-files.json"] = new FileInfo(inventoryFile).Length; return payload;
  }
  /// <summary>
  /// The target must be a rooted local path: not UNC, and not a bare drive root such as "C:\". A
  /// non-empty directory is accepted only if it holds nothing but .updates or already looks like an
  /// install. User configuration paths must be files and user data paths must be directories, and
  /// none of them may be a link.
  /// </summary>
  static void ValidateTarget(string target) { if (!Path.IsPathRooted(target) || target.StartsWith("\\\\", StringComparison.Ordinal) || String.Equals(target.TrimEnd('\\'), Path.GetPathRoot(target).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("Select a local installation directory."); } AssertPlainPath(target); if (File.Exists(target)) { throw new IOException("The installation target is a file."); } string[] entries = Directory.Exists(target) ? Directory.GetFileSystemEntries(target) : new string[0]; if (entries.Length > 0 && !Array.TrueForAll(entries, entry => Path.GetFileName(entry).Equals(".updates", StringComparison.OrdinalIgnoreCase)) && !File.Exists(Path.Combine(target, "build-info.json")) && !File.Exists(Path.Combine(target, "Mega Agent Studio.exe")) && !Directory.Exists(Path.Combine(target, "runtime", "hermes-agent"))) { throw new InvalidDataException("The selected directory is not an existing Mega Agent Studio installation."); } foreach (string file in new[] { "data/desktop-user-data/ai-znt-auth.json", "data/desktop-user-data/site-config.json", "data/hermes-home/config.yaml" }) { string path = Path.Combine(target, file.Replace('/', Path.DirectorySeparatorChar)); AssertPlainPath(path); if (Directory.Exists(path)) { throw new IOException("Installation expected a user configuration file: " + file); } } foreach (string directory in new[] { "data", "data/desktop-user-data", "data/hermes-home", "workspace" }) { string path = Path.Combine(target, directory.Replace('/', Path.DirectorySeparatorChar)); AssertPlainPath(path); if (File.Exists(path)) { throw new IOException("Installation expected a user directory: " + directory); } } }
  /// <summary>
  /// Creates the target, then for each directory the install writes to, finds the nearest existing
  /// ancestor and creates and deletes a uniquely named file there. Permission problems therefore
  /// show up before anything is removed.
  /// </summary>
  static void ProbeWrites(string target) { Directory.CreateDirectory(target); foreach (string directory in new[] { target, Path.Combine(target, "data", "desktop-user-data"), Path.Combine(target, "data", "hermes-home"), Path.Combine(target, "workspace") }) { string existing = directory; while (!Directory.Exists(existing)) { existing = Path.GetDirectoryName(existing); } string probe = Path.Combine(existing, ".mega-permission-" + Guid.NewGuid().ToString("N")); using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { } File.Delete(probe); } }
  /// <summary>
  /// Turns UnauthorizedAccessException and Win32 error 5 (access denied) into PermissionFailure,
  /// which ErrorCode maps to exit code 5. Other errors pass through unchanged.
  /// </summary>
  static void CheckPermissions(Action action) { try { action(); } catch (UnauthorizedAccessException error) { throw new PermissionFailure(error); } catch (Win32Exception error) { if (error.NativeErrorCode == 5) { throw new PermissionFailure(error); } throw; } }
  /// <summary>
  /// Requires the total payload size, plus the largest file, plus 64 MiB. A 2 GiB payload whose
  /// largest file is 500 MiB needs 2 GiB + 564 MiB free on the target's drive.
  /// </summary>
  static void CheckSpace(string target, Payload payload) { long required = checked(payload.Bytes + payload.LargestFile + 64L * 1024L * 1024L); string root = Path.GetPathRoot(target); long free = new DriveInfo(root).AvailableFreeSpace; if (free < required) { throw new IOException("Insufficient space on installation drive " + root + ": required " + required.ToString(CultureInfo.InvariantCulture) + " bytes (" + (required / 1073741824.0).ToString("F2", CultureInfo.InvariantCulture) + " GiB), available " + free.ToString(CultureInfo.InvariantCulture) + " bytes (" + (free / 1073741824.0).ToString("F2", CultureInfo.InvariantCulture) + " GiB)."); } }
  /// <summary>
  /// Recursive, and throws on any link. Each directory is added after its contents, so child
  /// directories come before their parents in the list.
  /// </summary>
  static void CollectProgramFiles(string target, string directory, List<string> files, List<string> directories) { if (!Directory.Exists(directory)) { return; } foreach (string entry in Directory.GetFileSystemEntries(directory)) { FileAttributes attributes = File.GetAttributes(entry); if ((attributes & FileAttributes.ReparsePoint) != 0) { throw new InvalidDataException("Installed program files must not contain links: " + entry); } if ((attributes & FileAttributes.Directory) != 0) { CollectProgramFiles(target, entry, files, directories); directories.Add(entry); } else { files.Add(entry); } } }
  /// <summary>
  /// Collects everything under app, runtime and launcher; a plain file at one of those names is
  /// queued for deletion. Top-level payload files are only checked for links and are never deleted.
  /// Relative names come from stripping the target plus one separator, so the target must have no
  /// trailing backslash. Files not in the inventory are deleted. Then directories are removed once
  /// empty, children first, so nested empty chains disappear, while the three roots themselves
  /// stay.
  /// </summary>
  internal static void ReconcileProgramFiles(string target, Payload payload) { List<string> files = new List<string>(), directories = new List<string>(); foreach (string root in new[] { "app", "runtime", "launcher" }) { string path = Path.Combine(target, root); AssertPlainPath(path); if (File.Exists(path)) { files.Add(path); } else { CollectProgramFiles(target, path, files, directories); } } foreach (string rootFile in payload.Files.Keys) { if (rootFile.IndexOf('/') < 0) { AssertPlainPath(Path.Combine(target, rootFile)); } } foreach (string file in files) { string relative = file.Substring(target.TrimEnd('\\').Length + 1).Replace('\\', '/'); if (!payload.Files.ContainsKey(relative)) { File.Delete(file); } } foreach (string directory in directories) { if (Directory.GetFileSystemEntries(directory).Length == 0) { Directory.Delete(directory); } } }
  /// <summary>
  /// Returns processes whose main module lies under target\app\ or target\runtime\. The trailing
  /// separator keeps a sibling such as "appx" from matching. This process is skipped, and processes
  /// whose module path cannot be read are ignored. Only the returned processes stay undisposed, and
  /// the caller disposes them.
  /// </summary>
  static List<Process> OwnedProcesses(string target) { List<Process> result = new List<Process>(); string app = Path.Combine(target, "app") + Path.DirectorySeparatorChar; string runtime = Path.Combine(target, "runtime") + Path.DirectorySeparatorChar; foreach (Process process in Process.GetProcesses()) { bool retained = false; try { if (process.Id == Process.GetCurrentProcess().Id) { continue; } string filename = process.MainModule.FileName; retained = filename.StartsWith(app, StringComparison.OrdinalIgnoreCase) || filename.StartsWith(runtime, StringComparison.OrdinalIgnoreCase); if (retained) { result.Add(process); } } catch (Win32Exception) { } catch (InvalidOperationException) { } finally { if (!retained) { process.Dispose(); } } } return result; }
  /// <summary>
  /// Services hosted in owned processes are stopped first through WMI, waiting up to 10 seconds
  /// each. Any owned process still running is then killed, and the method waits up to 10 seconds
  /// for it. All handles are disposed even on failure.
  /// </summary>
  static void StopProcesses(string target) { List<Process> owned = OwnedProcesses(target); try { if (owned.Count > 0) { HashSet<int> ids = new HashSet<int>(); foreach (Process process in owned) { ids.Add(process.Id); } using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,ProcessId FROM Win32_Service WHERE State <> 'Stopped'")) using (ManagementObjectCollection services = searcher.Get()) { foreach (ManagementObject service in services) using (service) { if (ids.Contains(Convert.ToInt32(service["ProcessId"], CultureInfo.InvariantCulture))) { using (ServiceController controller = new ServiceController((string)service["Name"])) { controller.Stop(); controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10)); } } } } foreach (Process process in owned) { if (!process.HasExited) { process.Kill(); if (!WaitForExit(process, 10000)) { throw new IOException("Timed out stopping installed program: " + process.Id); } } } } } finally { foreach (Process process in owned) { process.Dispose(); } } }
  /// <summary>
  /// If a pending transaction journal exists, checks its schema and backup directory name, deletes
  /// the journal and returns the backup name; otherwise returns null. The backup tree itself is
  /// removed only by Complete, after a successful install.
  /// </summary>
  static string SupersedeJournal(string target) { string journal = Path.Combine(target, ".updates", "transaction.json"); AssertPlainPath(journal); if (!File.Exists(journal)) { return null; } Dictionary<string, object> value = ReadObject(journal); string backup = Text(value, "backup"); if (Number(value, "schemaVersion") != 2 || !Regex.IsMatch(backup, "^transaction-files-[a-f0-9-]+$")) { throw new InvalidDataException("Invalid pending installation journal."); } AssertPlainPath(Path.Combine(target, ".updates", backup)); File.Delete(journal); return backup; }
  /// <summary>
  /// Writes to a unique temporary sibling, flushes it to disk, then replaces or moves it onto the
  /// destination, so readers see either the old content or the whole new content. With
  /// preserveExisting set, an existing file is left alone. The finally block removes the temporary
  /// file if the rename did not happen.
  /// </summary>
  static void AtomicWrite(string filename, byte[] content, bool preserveExisting) { AssertPlainPath(filename); if (preserveExisting && File.Exists(filename)) { return; } Directory.CreateDirectory(Path.GetDirectoryName(filename)); string temporary = filename + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(content, 0, content.Length); stream.Flush(true); } if (File.Exists(filename)) { File.Replace(temporary, filename, null); } else { File.Move(temporary, filename); } } finally { if (File.Exists(temporary)) { File.Delete(temporary); } } }
  /// <summary>
  /// Reads an embedded manifest resource by exact name into memory, and throws if it is absent.
  /// </summary>
  static byte[] Resource(string name) { using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) { if (stream == null) { throw new InvalidDataException("Missing installation default: " + name); } using (MemoryStream buffer = new MemoryStream()) { stream.CopyTo(buffer); return buffer.ToArray(); } } }
  /// <summary>
  /// Creates the user directories and writes the default auth and Hermes config files only if they
  /// are missing. For site config, the first copy that parses is used: the user-data copy, then the
  /// one at the target root. Its other keys are kept, schemaVersion and deviceType are forced, and
  /// the user-data copy is always rewritten. Unparseable JSON is treated as absent. The auth file
  /// is rewritten only if it actually held a deviceType key.
  /// </summary>
  internal static void InitializeDefaults(string target) { string userData = Path.Combine(target, "data", "desktop-user-data"), hermes = Path.Combine(target, "data", "hermes-home"), auth = Path.Combine(userData, "ai-znt-auth.json"), siteConfig = Path.Combine(userData, "site-config.json"), userConfig = Path.Combine(hermes, "config.yaml"); foreach (string directory in new[] { userData, hermes, Path.Combine(target, "workspace") }) { AssertPlainPath(directory); Directory.CreateDirectory(directory); } AtomicWrite(auth, Resource("defaultAuth"), true); AtomicWrite(userConfig, Resource("defaultConfig"), true); Dictionary<string, object> value = null; foreach (string copy in new[] { siteConfig, Path.Combine(target, "site-config.json") }) { AssertPlainPath(copy); if (File.Exists(copy)) { try { value = ReadObject(copy); } catch (ArgumentException) { } catch (InvalidOperationException) { } if (value != null) { break; } } } if (value == null) { value = new Dictionary<string, object>(); } value["schemaVersion"] = 1; value["deviceType"] = "desktop"; AtomicWrite(siteConfig, Utf8.GetBytes(Json.Serialize(value)), false); Dictionary<string, object> credential = null; try { credential = ReadObject(auth); } catch (ArgumentException) { } catch (InvalidOperationException) { } if (credential != null && credential.Remove("deviceType")) { AtomicWrite(auth, Utf8.GetBytes(Json.Serialize(credential)), false); } }
  /// <summary>
  /// Stores six variables as REG_SZ values under HKCU\Environment, all derived from the target
  /// path.
  /// </summary>
  static void PersistEnvironment(string target) { string[][] values = { new[] { "MEGA_AGENT_STUDIO_ROOT", target }, new[] { "MEGA_AGENT_ROOT", target }, new[] { "HERMES_HOME", Path.Combine(target, "data", "hermes-home") }, new[] { "HERMES_DESKTOP_HERMES_ROOT", Path.Combine(target, "runtime", "hermes-agent") }, new[] { "HERMES_DESKTOP_USER_DATA_DIR", Path.Combine(target, "data", "desktop-user-data") }, new[] { "HERMES_DESKTOP_CWD", Path.Combine(target, "workspace") } }; RegistryKey key = Registry.CurrentUser.CreateSubKey("Environment"); try { if (key == null) { throw new IOException("Cannot open the current user's environment settings."); } foreach (string[] value in values) { key.SetValue(value[0], value[1], RegistryValueKind.String); } } finally { if (key != null) { key.Dispose(); } } }
  /// <summary>
  /// Normalizes the target and requires build-info.json and app\MegaAgent.exe before calling the
  /// supplied writer. Main passes PersistEnvironment.
  /// </summary>
  internal static void Persist(string target, Action<string> persistEnvironment) { target = Path.GetFullPath(target).TrimEnd('\\'); ValidateTarget(target); if (!File.Exists(Path.Combine(target, "build-info.json")) || !File.Exists(Path.Combine(target, "app", "MegaAgent.exe"))) { throw new InvalidDataException("The installed program is missing; user environment settings were not changed."); } persistEnvironment(target); }
  /// <summary>
  /// Deletes a tree depth-first and refuses to pass through any link. A missing directory is a
  /// no-op.
  /// </summary>
  static void RemoveOwnedTree(string directory) { AssertPlainPath(directory); if (!Directory.Exists(directory)) { return; } foreach (string entry in Directory.GetFileSystemEntries(directory)) { if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) { throw new InvalidDataException("Installation cleanup must not traverse links: " + entry); } if (Directory.Exists(entry)) { RemoveOwnedTree(entry); } else { File.Delete(entry); } } Directory.Delete(directory); }
  /// <summary>
  /// Compares build-info.json on disk with the identity loaded when hold started, then checks that
  /// each required file exists with its exact inventory size. File contents are not hashed here.
  /// </summary>
  static void ValidateCompletion(string target, Payload payload) { string build = Path.Combine(target, "build-info.json"); AssertPlainPath(build); Dictionary<string, object> value = ReadObject(build); if (Text(value, "payloadId") != payload.PayloadId || Text(value, "releaseVersion") != payload.Version || Text(value, "stampCommit") != payload.Commit || Number(value, "updaterProtocol") != 2) { throw new InvalidDataException("The installed program identity does not match the selected payload."); } foreach (string required in RequiredFiles) { string path = Path.Combine(target, required.Replace('/', Path.DirectorySeparatorChar)); AssertPlainPath(path); if (!File.Exists(path) || new FileInfo(path).Length != payload.Files[required]) { throw new InvalidDataException("The installed payload is incomplete: " + required); } } }
  /// <summary>
  /// The obsolete backup is removed only after defaults and environment both succeed. Hold passes
  /// an empty environment writer, so the environment is written through the separate persist
  /// command.
  /// </summary>
  internal static void Complete(string target, string obsoleteBackup, Action<string> persistEnvironment) { InitializeDefaults(target); persistEnvironment(target); if (obsoleteBackup != null) { RemoveOwnedTree(Path.Combine(target, ".updates", obsoleteBackup)); } }
  /// <summary>
  /// Parses args[0] as the command, followed by "--name value" pairs, so the count must be odd.
  /// ["hold","--target","C:\X"] gives command=hold and target=C:\X. A repeated option throws from
  /// Add.
  /// </summary>
  static Dictionary<string, string> Arguments(string[] args) { if (args.Length < 1 || args.Length % 2 != 1) { throw new ArgumentException("Invalid installation worker arguments."); } Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal); values.Add("command", args[0]); for (int index = 1; index < args.Length; index += 2) { string name = args[index]; if (!name.StartsWith("--", StringComparison.Ordinal)) { throw new ArgumentException("Invalid installation worker option."); } values.Add(name.Substring(2), args[index + 1]); } return values; }
  static string Required(Dictionary<string, string> args, string name) { string value; if (!args.TryGetValue(name, out value) || String.IsNullOrWhiteSpace(value)) { throw new ArgumentException("Missing installation worker option: " + name); } return value; }
  /// <summary>
  /// Quotes a value for standard Windows argument parsing. Backslashes are doubled only before a
  /// quote or the closing quote, and embedded quotes get one extra backslash. `C:\dir\` becomes
  /// "C:\dir\\", and `a"b` becomes "a\"b".
  /// </summary>
  static string Quote(string value) { StringBuilder output = new StringBuilder("\""); int slashes = 0; foreach (char character in value) { if (character == '\\') { slashes++; continue; } output.Append('\\', slashes * (character == '"' ? 2 : 1) + (character == '"' ? 1 : 0)); output.Append(character); slashes = 0; } output.Append('\\', slashes * 2); return output.Append('"').ToString(); }
  /// <summary>
  /// Each phase has its own file, so an ERROR file can coexist with READY. WaitStatus checks ERROR
  /// first.
  /// </summary>
  static void Status(string control, string phase, int code, string error) { AtomicWrite(Path.Combine(control, "status-" + phase + ".json"), Utf8.GetBytes(Json.Serialize(new { phase, code, error })), false); }
  /// <summary>
  /// Returns 5 if PermissionFailure appears anywhere in the inner-exception chain, otherwise 1.
  /// </summary>
  static int ErrorCode(Exception error) { for (Exception cursor = error; cursor != null; cursor = cursor.InnerException) { if (cursor is PermissionFailure) { return 5; } } return 1; }
  /// <summary>
  /// Stdout gets one "ERROR " line holding the uppercase hex of the UTF-8 bytes, so newlines or
  /// non-ASCII text cannot break line-based parsing; "é" becomes C3A9. Stderr gets the plain
  /// message.
  /// </summary>
  static void ReportError(string message) { StringBuilder hex = new StringBuilder(); foreach (byte value in Utf8.GetBytes(message)) { hex.Append(value.ToString("X2", CultureInfo.InvariantCulture)); } Console.WriteLine("ERROR " + hex); Console.Error.WriteLine(message); }
  /// <summary>
  /// Runs in the child that Prepare starts, and keeps the target locked until the owner process
  /// ends or a command arrives. Its outcome is reported through status files as well as the exit
  /// code.
  /// </summary>
  static int Hold(Dictionary<string, string> args) {
    string control = Path.GetFullPath(Required(args, "control")); string target = Path.GetFullPath(Required(args, "target")).TrimEnd('\\');
    try {
      Payload payload = LoadPayload(Required(args, "inventory"), Required(args, "build"));
      // All checks run before the lock is taken, so a failure here leaves the target untouched.
      CheckPermissions(delegate { ValidateTarget(target); ProbeWrites(target); }); CheckSpace(target, payload); AssertPlainPath(control);
      // FileShare.None keeps a second holder from opening the same lock. The .updates folder
      // exists because Prepare created the control directory inside it.
      FileStream installationLock = null; CheckPermissions(delegate { installationLock = new FileStream(Path.Combine(target, ".updates", "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); });
      using (Process owner = Process.GetProcessById(Int32.Parse(Required(args, "owner-pid"), CultureInfo.InvariantCulture)))
      using (installationLock) {
        // The recorded start time lets the loop tell a reused process id from the original owner.
        long ownerStart = owner.StartTime.ToUniversalTime().Ticks;
        // Processes are stopped before files are deleted, since running programs can keep files
        // locked. READY is written only after the target holds nothing outside the inventory.
        StopProcesses(target); ReconcileProgramFiles(target, payload); string supersededBackup = SupersedeJournal(target);
        Status(control, "READY", 0, "");
        // Polls for a command file every 100 ms while the owner is alive.
        while (!owner.HasExited && owner.StartTime.ToUniversalTime().Ticks == ownerStart) {
          string commandFile = Path.Combine(control, "command");
          if (!File.Exists(commandFile)) { Thread.Sleep(100); continue; }
          string command = File.ReadAllText(commandFile, Utf8).Trim();
          // Completion validates the installed files before defaults are written and the old
          // backup is removed.
          if (command == "complete") { ValidateCompletion(target, payload); Complete(target, supersededBackup, delegate { }); Status(control, "COMPLETE", 0, ""); return 0; }
          // Any other text in the command file ends in an ERROR status through the catch below.
          if (command != "cleanup") { throw new InvalidDataException("Unknown native installation command."); }
          Status(control, "CLEANED", 0, ""); return 0;
        }
        // The owner ended without a command. The holder reports CLEANED, and disposing the lock
        // releases the target.
        Status(control, "CLEANED", 0, "");
      }
      return 0;
    } catch (Exception error) {
      // Records the failure code and message for WaitStatus and returns the same code as the exit
      // status.
      int code = ErrorCode(error); Status(control, "ERROR", code, error.Message); return code;
    }
  }
  /// <summary>
  /// Polls HasExited, since Mono cannot wait on a process that is not its own child.
  /// </summary>
  static bool WaitForExit(Process process, int milliseconds) { Stopwatch clock = Stopwatch.StartNew(); while (!process.HasExited) { if (clock.ElapsedMilliseconds >= milliseconds) { return false; } Thread.Sleep(100); } return true; }
  /// <summary>
  /// Polls every 100 ms and returns 0 when the expected phase appears. If an ERROR file appears,
  /// its message is reported and its stored code is returned. Files are checked before the holder's
  /// exit, so a status written just before exiting is still seen.
  /// </summary>
  static int WaitStatus(string control, Process holder, string expected) {
    while (true) {
      string error = Path.Combine(control, "status-ERROR.json"), success = Path.Combine(control, "status-" + expected + ".json");
      string file = File.Exists(error) ? error : success;
      if (File.Exists(file)) { Dictionary<string, object> value = ReadObject(file); string phase = Text(value, "phase"); if (phase == "ERROR") { ReportError((string)value["error"]); return (int)Number(value, "code"); } if (phase == expected) { return 0; } }
      if (holder.HasExited) { throw new IOException("The native installation holder exited before " + expected + "."); }
      Thread.Sleep(100);
    }
  }
  /// <summary>
  /// The control directory must be &lt;target&gt;\.updates\native-setup-&lt;id&gt;, and it must not
  /// exist yet. After its own checks, this process starts itself in hold mode with the same
  /// options. It returns 0 once READY arrives and leaves the holder running. On an error status, it
  /// waits for the holder to exit and deletes the control directory.
  /// </summary>
  static int Prepare(Dictionary<string, string> args) {
    string target = Path.GetFullPath(Required(args, "target")).TrimEnd('\\'), control = Path.GetFullPath(Required(args, "control"));
    if (!String.Equals(ValidateControl(control), target, StringComparison.OrdinalIgnoreCase)) { throw new ArgumentException("The native setup control directory must be owned by this installation."); }
    // Creating the control directory inside the permission check means two prepares cannot share
    // one control directory.
    LoadPayload(Required(args, "inventory"), Required(args, "build")); CheckPermissions(delegate { ValidateTarget(target); ProbeWrites(target); AssertPlainPath(control); if (Directory.Exists(control)) { throw new IOException("The native installation control directory already exists."); } Directory.CreateDirectory(control); });
    string arguments = "hold"; foreach (string name in new[] { "target", "control", "inventory", "build", "owner-pid" }) { arguments += " --" + name + " " + Quote(Required(args, name)); }
    ProcessStartInfo startInfo = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
    Process holder = null;
    try {
      holder = Process.Start(startInfo);
      // The start time is stored as a string because current tick counts, around 6.3×10^17, exceed
      // the 2^53−1 limit that Number enforces; Send reads it back with Int64.Parse.
      AtomicWrite(Path.Combine(control, "holder.json"), Utf8.GetBytes(Json.Serialize(new { pid = holder.Id, start = holder.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) })), false);
      int ready = WaitStatus(control, holder, "READY"); if (ready == 0) { return 0; }
      // The holder must exit, releasing its lock, before the control directory is deleted.
      if (!holder.WaitForExit(10000)) { throw new IOException("The failed native installation holder did not release its lock."); }
      RemoveOwnedTree(control); return ready;
    }
    catch { if (holder == null || holder.HasExited) { RemoveOwnedTree(control); } throw; }
    finally { if (holder != null) { holder.Dispose(); } }
  }
  /// <summary>
  /// Returns the target that a control path implies. C:\Apps\X\.updates\native-setup-1a into
  /// C:\Apps\X.
  /// </summary>
  static string ValidateControl(string control) { string updates = Path.GetDirectoryName(control); if (!Regex.IsMatch(Path.GetFileName(control), "^native-setup-[a-zA-Z0-9-]+$") || !String.Equals(Path.GetFileName(updates), ".updates", StringComparison.OrdinalIgnoreCase)) { throw new ArgumentException("The native setup control directory must be owned by this installation."); } return Path.GetDirectoryName(updates); }
  /// <summary>
  /// Sends "complete" or "cleanup" to the holder recorded in holder.json, waits for the matching
  /// status and for the holder to exit, and deletes the control directory on success. A missing
  /// control directory or a dead holder is an error for complete, while cleanup returns 0, removing
  /// whatever control directory is left.
  /// </summary>
  static int Send(Dictionary<string, string> args, bool complete) {
    string control = Path.GetFullPath(Required(args, "control")); ValidateControl(control); AssertPlainPath(control);
    if (!Directory.Exists(control)) { if (complete) { throw new IOException("The native installation control directory is missing."); } return 0; }
    Dictionary<string, object> holder = ReadObject(Path.Combine(control, "holder.json"));
    // GetProcessById throws ArgumentException when no process has this id.
    Process process; try { process = Process.GetProcessById((int)Number(holder, "pid")); } catch (ArgumentException) { if (complete) { throw new IOException("The native installation holder is no longer running."); } RemoveOwnedTree(control); return 0; }
    using (process) {
      // A matching pid whose start time differs by a second or more means the id was reused by
      // another process, so no command is sent; smaller differences are how Mono processes read
      // the same start time.
      if (Math.Abs(process.StartTime.ToUniversalTime().Ticks - Int64.Parse(Text(holder, "start"), CultureInfo.InvariantCulture)) >= TimeSpan.TicksPerSecond) { throw new IOException("The native installation holder identity changed."); }
      AtomicWrite(Path.Combine(control, "command"), Utf8.GetBytes(complete ? "complete" : "cleanup"), false);
      // The wait for exit applies even after an error status, so the lock is released before the
      // caller continues.
      int result = WaitStatus(control, process, complete ? "COMPLETE" : "CLEANED"); if (!WaitForExit(process, 10000)) { throw new IOException("The native installation holder did not release its lock."); }
      if (result == 0) { RemoveOwnedTree(control); } return result;
    }
  }
  /// <summary>
  /// Removes "--update" from anywhere in the list before the rest is parsed as pairs, with
  /// "relaunch" as the command. It waits up to 60 seconds for the owner process to exit, treating a
  /// missing owner as already gone. It then starts the installer through the shell with a fixed set
  /// of switches and the quoted target.
  /// </summary>
  static int Relaunch(string[] args) {
    List<string> launchArguments = new List<string>(); bool update = false;
    foreach (string argument in args) { if (argument == "--update") { update = true; } else { launchArguments.Add(argument); } }
    Dictionary<string, string> values = Arguments(launchArguments.ToArray()); string installer = Path.GetFullPath(Required(values, "installer")), target = Path.GetFullPath(Required(values, "target"));
    AssertPlainPath(installer); AssertPlainPath(target); if (!File.Exists(installer)) { throw new FileNotFoundException("The installation package is missing.", installer); }
    int owner = Int32.Parse(Required(values, "owner-pid"), CultureInfo.InvariantCulture);
    Process process = null; try { process = Process.GetProcessById(owner); } catch (ArgumentException) { }
    if (process != null) { using (process) { if (!WaitForExit(process, 60000)) { throw new IOException("The previous installation window did not close."); } } }
    string arguments = "/ALLUSERS /SP- /NORESTART /DIR=" + Quote(target);
    if (update) { arguments += " --update --studio-root " + Quote(target); }
    ProcessStartInfo startInfo = new ProcessStartInfo(installer, arguments) { UseShellExecute = true };
    using (Process.Start(startInfo)) { return 0; }
  }
  static int Main(string[] args) {
    // Turned off before any path API runs, so paths longer than the legacy limit are accepted.
    AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
    AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
    Console.OutputEncoding = Utf8;
    try {
      // Relaunch is handled before Arguments because its lone --update flag would break the pair
      // count.
      if (args.Length > 0 && args[0] == "relaunch") { return Relaunch(args); }
      Dictionary<string, string> values = Arguments(args); string command = values["command"];
      if (command == "hold") { return Hold(values); } if (command == "prepare") { return Prepare(values); } if (command == "complete" || command == "cleanup") { return Send(values, command == "complete"); }
      if (command == "persist") { Persist(Required(values, "target"), PersistEnvironment); return 0; }
      // Prints the serialized result as one JSON line on stdout.
      if (command == "device") { Console.WriteLine(Json.Serialize(WindowsDeviceQuery.Collect(Required(values, "target")))); return 0; }
      throw new ArgumentException("Unknown native installation operation.");
    } catch (Exception error) { ReportError(error.Message); return ErrorCode(error); }
  }
  /// <summary>
  /// Keeps the original message and inner exception, and marks the failure for exit code 5.
  /// </summary>
  sealed class PermissionFailure : IOException { internal PermissionFailure(Exception inner) : base(inner.Message, inner) { } }
}
