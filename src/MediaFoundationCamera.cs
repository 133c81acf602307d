/*
 * Installs, detects and drives the Media Foundation camera. Status loads the native DLL from the
 * bundled folder once, caching the outcome under gate, and maps its availability code to a State.
 * Start and Stop call the native exports under a separate lifecycle lock and track whether the
 * camera runs. InstallAsync and UninstallAsync relaunch the executable elevated with a
 * command-line switch and turn its exit code into a message. InstallMachineWide and
 * UninstallMachineWide do the machine-wide work (files under Program Files, folder access rules,
 * HKLM COM, category and uninstall entries) and return 0 or 5. Outdated compares the installed
 * copy with the bundled one.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace TelreRen;

/// <summary>
/// The Media Foundation camera, for hosts that only enumerate IMFActivate
/// sources. TelreRen installs it once (a copy under Program Files plus HKLM)
/// and the host loads it in place.
/// </summary>
public static class MediaFoundationCamera
{
    /// <summary>
    /// Native Media Foundation DLL, loaded from the bundled folder by Load and copied next to the
    /// two DirectShow DLLs at install.
    /// </summary>
    private const string DllName = "TelreRenCameraMF64.dll";
    private const string DirectShowClsid = "{C6B1F7D2-5A3E-4F8B-9E21-6D4A0B37A1F5}";
    private const string MfClsid = "{7D3F2A61-9C4B-4E8A-B1D5-2F6E8A4C9B13}";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TelreRenCamera";

    /// <summary>
    /// Unsupported covers Arm64, a 32-bit process, a missing or unloadable DLL, and any
    /// availability code other than 0 or 1.
    /// </summary>
    public enum State { Unsupported, NeedsInstall, Ready }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int NativeCall();

    /// <summary>
    /// Delegates over the DLL's three exports; null until Load binds them, and available is reset
    /// to null after a failed bind.
    /// </summary>
    private static NativeCall? available, start, stop;
    /// <summary>
    /// Set on the first attempt whether or not it succeeds, so a failure is not retried until
    /// InstallAsync clears it.
    /// </summary>
    private static bool loaded;
    private static readonly object gate = new();
    /// <summary>
    /// gate guards the load state, while lifecycle pairs the running flag with the native start and
    /// stop calls.
    /// </summary>
    private static readonly object lifecycle = new();

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string existing, string? replacement, int flags);
    /// <summary>
    /// True between a successful Start and the next Stop.
    /// </summary>
    private static bool running;

    private static bool Load()
    {
        lock (gate)
        {
            // Later calls report the cached outcome, true only if the exports were bound.
            if (loaded) return available is not null;
            loaded = true;
            string dll = Path.Combine(CameraFiles.Folder, DllName);
            // A 32-bit process or a missing file fails without loading anything, and loaded stays
            // true.
            if (!Environment.Is64BitProcess || !File.Exists(dll)) return false;
            try
            {
                nint module = NativeLibrary.Load(dll);
                available = Marshal.GetDelegateForFunctionPointer<NativeCall>(NativeLibrary.GetExport(module, "GmMfAvailable"));
                start = Marshal.GetDelegateForFunctionPointer<NativeCall>(NativeLibrary.GetExport(module, "GmMfStart"));
                stop = Marshal.GetDelegateForFunctionPointer<NativeCall>(NativeLibrary.GetExport(module, "GmMfStop"));
                return true;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // Clears a partial bind, such as available found but GmMfStart missing, so later
                // calls report failure.
                available = null;
                return false;
            }
        }
    }

    public static State Status()
    {
        // Arm64 is rejected before any load attempt.
        if (RuntimeInformation.OSArchitecture == Architecture.Arm64 || !Load()) return State.Unsupported;
        return available!() switch
        {
            1 => State.NeedsInstall,
            0 => State.Ready,
            _ => State.Unsupported,
        };
    }

    private static string MachineFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TelreRen Camera");

    // Lets a newer TelreRen replace a copy installed earlier, without forcing
    // an elevation prompt at every launch.
    public static bool Outdated()
    {
        // IO and access failures below return false, so an unreadable install never triggers an
        // elevation prompt by itself.
        try
        {
            string stamp = Path.Combine(MachineFolder, "version.txt");
            // When a stamp exists it decides alone. An unparsable stamp counts as current, and
            // installed 1.2.0 against bundled 1.3.0 gives true.
            if (File.Exists(stamp))
                return Version.TryParse(File.ReadAllText(stamp).Trim(), out var installed) && installed < Version.Parse(CameraFiles.Version);
            // A copy from before the version stamp existed: fall back to comparing bytes.
            foreach (string file in new[] { "TelreRenCamera64.dll", "TelreRenCamera32.dll", DllName })
            {
                string installed = Path.Combine(MachineFolder, file);
                // A missing or byte-different installed file means a reinstall. A missing bundled
                // file throws and lands in the catch, returning false.
                if (!File.Exists(installed) || !File.ReadAllBytes(installed).AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(CameraFiles.Folder, file))))
                    return true;
            }
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public static bool Start()
    {
        lock (lifecycle)
        {
            // A second Start while running succeeds without calling the export again.
            if (running) return true;
            try
            {
                // Status may load the DLL on first use, and a negative native result counts as
                // failure. An SEHException from the native call leaves running false.
                bool started = Status() == State.Ready && start!() >= 0;
                running = started;
                return started;
            }
            catch (SEHException) { return false; }
        }
    }

    public static void Stop()
    {
        lock (lifecycle)
        {
            if (!running) return;
            // Cleared before the native call, so a stop that throws still leaves the camera marked
            // stopped and a later Start calls the export again.
            running = false;
            try { stop?.Invoke(); }
            catch (SEHException) { }
        }
    }

    /// <summary>
    /// Re-launches TelreRen elevated to install, waits, and reports what
    /// happened. Cancelling the UAC prompt is reported as an error rather than
    /// silently leaving the camera missing.
    /// </summary>
    public static async Task<string?> InstallAsync()
    {
        string? error = await RunElevatedAsync("--install-camera");
        if (error is not null) return error;
        // Clears the cached outcome so Status retries the load and re-queries availability instead
        // of reusing the result from before the install.
        lock (gate) loaded = false;
        // An install that succeeded but still does not report Ready returns a restart hint rather
        // than null.
        return Status() == State.Ready ? null : L.T(
            "La cámara quedó instalada, pero Windows no la reconoce todavía. Reinicia el equipo e inténtalo de nuevo.",
            "The camera was installed, but Windows doesn't recognize it yet. Restart the computer and try again.");
    }

    public static async Task<string?> UninstallAsync()
    {
        string? error = await RunElevatedAsync("--uninstall-camera");
        // Runs on a pool thread so waiting on the lifecycle lock does not hold up the caller, and
        // only when the uninstall succeeded.
        if (error is null) await Task.Run(Stop);
        return error;
    }

    private static async Task<string?> RunElevatedAsync(string argument)
    {
        string? executable = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable))
            return L.T("No pudimos ubicar TelreRen para instalar la cámara.", "We couldn't find TelreRen to install the camera.");
        // ShellExecute with the runas verb raises the elevation prompt, and the same executable
        // gets the switch as its only argument.
        var startInfo = new System.Diagnostics.ProcessStartInfo(executable, argument)
        { UseShellExecute = true, Verb = "runas" };
        try
        {
            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process is null) return L.T("No pudimos iniciar la instalación.", "We couldn't start the installation.");
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { return L.T("La instalación tardó demasiado. Inténtalo de nuevo.", "The installation took too long. Try again."); }
            // Any non-zero exit code, such as the 5 the machine-wide methods return on failure,
            // becomes a message quoting the code.
            if (process.ExitCode != 0) return L.T($"La instalación no terminó (código {process.ExitCode}).", $"The installation didn't finish (code {process.ExitCode}).");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Error 1223 from Process.Start is treated as the user declining the prompt. Other
            // Win32 failures fall to the next catch with the system message.
            return L.T("Se canceló el permiso de administrador. Puedes intentarlo de nuevo cuando quieras.", "Administrator permission was canceled. You can try again whenever you want.");
        }
        catch (Win32Exception ex) { return L.T("Windows no pudo iniciar la instalación (" + ex.Message + ").", "Windows couldn't start the installation (" + ex.Message + ")."); }
        return null;
    }

    /// <summary>
    /// Copies the bundled files to Program Files and registers them for every
    /// logon session. Called by the elevated instance.
    /// </summary>
    public static int InstallMachineWide()
    {
        // Any IO, access or security failure stops at that step and returns 5, leaving earlier
        // steps in place.
        try
        {
            string source = CameraFiles.Folder;
            string destination = MachineFolder;
            var folder = Directory.CreateDirectory(destination);
            // The same three files Outdated compares.
            foreach (string file in new[] { "TelreRenCamera64.dll", "TelreRenCamera32.dll", DllName })
            {
                string target = Path.Combine(destination, file);
                // An existing copy is deleted, or renamed with a tick-count suffix if that fails.
                // For example, version.txt would become version.txt.old-5234871, a name the
                // *.old-* sweep below matches.
                if (File.Exists(target))
                {
                    // A host may still have a previous copy mapped; Windows refuses to
                    // overwrite an executable that's in use. Retire the old one and carry
                    // on -- the new copy is what the next host run picks up.
                    try { File.Delete(target); }
                    catch (IOException) { File.Move(target, $"{target}.old-{Environment.TickCount64}"); }
                    catch (UnauthorizedAccessException) { File.Move(target, $"{target}.old-{Environment.TickCount64}"); }
                }
                File.Copy(Path.Combine(source, file), target, overwrite: true);
            }

            // Whatever an earlier rename couldn't remove now can go, since the
            // copies above just replaced their holders.
            foreach (var leftover in folder.GetFiles("*.old-*"))
            {
                // A still-locked leftover is queued for deletion at restart through MoveFileEx
                // with no target and flag 0x4, the same call DeleteAtRestart makes.
                try { leftover.Delete(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { MoveFileEx(leftover.FullName, null, 0x4); }
            }

            var acl = folder.GetAccessControl();

            // Local Service and the built-in Users group get read-and-execute, inherited by the
            // folder's files and subfolders.
            foreach (var identity in new[] { WellKnownSidType.LocalServiceSid, WellKnownSidType.BuiltinUsersSid })
                acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(identity, null),
                    FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            folder.SetAccessControl(acl);

            // The Media Foundation class goes only into the 64-bit view, without a category
            // instance.
            Register(RegistryView.Registry64, MfClsid, "TelreRen Camera (Media Foundation)", Path.Combine(destination, DllName), category: false);
            // The DirectShow filter gets one registration per view, each pointing at the DLL of
            // matching bitness.
            Register(RegistryView.Registry64, DirectShowClsid, VirtualCameraRegistration.DeviceName, Path.Combine(destination, "TelreRenCamera64.dll"), category: true);
            Register(RegistryView.Registry32, DirectShowClsid, VirtualCameraRegistration.DeviceName, Path.Combine(destination, "TelreRenCamera32.dll"), category: true);
            // Written only after all copies and registrations succeed, so a failed run keeps any
            // older stamp.
            File.WriteAllText(Path.Combine(destination, "version.txt"), CameraFiles.Version);

            // So Windows can offer removal from Apps & features later.
            string uninstall = Path.Combine(destination, "uninstall.ps1");
            // The $$ raw string leaves single braces as literal PowerShell and interpolates only
            // {{...}}. The script removes the same keys as UninstallMachineWide, moves to TEMP so
            // it does not hold the folder, and deletes each file or renames it and queues it for
            // restart before removing the folder.
            File.WriteAllText(uninstall, $$"""
                # Removes {{VirtualCameraRegistration.DeviceName}} from this PC (registered for every user by TelreRen).
                $ErrorActionPreference = 'SilentlyContinue'
                foreach ($view in 'Registry64', 'Registry32') {
                  $root = [Microsoft.Win32.RegistryKey]::OpenBaseKey('LocalMachine', $view)
                  $root.DeleteSubKeyTree('Software\Classes\CLSID\{{DirectShowClsid}}', $false)
                  $root.DeleteSubKeyTree('Software\Classes\CLSID\{860BB310-5D01-11D0-BD3B-00A0C911CE86}\Instance\{{DirectShowClsid}}', $false)
                  $root.DeleteSubKeyTree('Software\Classes\CLSID\{{MfClsid}}', $false)
                  $root.DeleteSubKeyTree('{{UninstallKey}}', $false)
                }
                Set-Location $env:TEMP
                Add-Type -Namespace TelreRen -Name Files -MemberDefinition '[DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern bool MoveFileEx(string a, string b, int f);'
                foreach ($file in Get-ChildItem -LiteralPath $PSScriptRoot -File) {
                  try { Remove-Item -LiteralPath $file.FullName -Force -ErrorAction Stop }
                  catch { $old = $file.FullName + '.old-' + (Get-Random); Rename-Item -LiteralPath $file.FullName $old; [TelreRen.Files]::MoveFileEx($old, $null, 4) | Out-Null }
                }
                Remove-Item -LiteralPath $PSScriptRoot -Force
                if (Test-Path -LiteralPath $PSScriptRoot) { [TelreRen.Files]::MoveFileEx($PSScriptRoot, $null, 4) | Out-Null }
                """);
            // Starts the script in an elevated, hidden PowerShell with profiles skipped and
            // execution policy bypassed for that process. The quoted path survives spaces in
            // Program Files.
            string powerShellCommand = $"Start-Process powershell.exe -Verb RunAs -ArgumentList @('-NoProfile','-ExecutionPolicy','Bypass','-WindowStyle','Hidden','-File','\"{uninstall}\"')";
            using RegistryKey appRemoval = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(UninstallKey)!;
            appRemoval.SetValue("DisplayName", VirtualCameraRegistration.DeviceName);
            appRemoval.SetValue("Publisher", "TALRATOR Group SpA");
            appRemoval.SetValue("DisplayVersion", CameraFiles.Version);
            appRemoval.SetValue("InstallLocation", destination);
            // NoModify and NoRepair leave only removal offered.
            appRemoval.SetValue("NoModify", 1, RegistryValueKind.DWord);
            appRemoval.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // -EncodedCommand takes Base64 of UTF-16LE text (Encoding.Unicode), so the nested
            // quotes and @() need no escaping.
            appRemoval.SetValue("UninstallString", $"powershell.exe -NoProfile -WindowStyle Hidden -EncodedCommand {Convert.ToBase64String(Encoding.Unicode.GetBytes(powerShellCommand))}");
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { return 5; }
    }

    public static int UninstallMachineWide()
    {
        try
        {
            // Clears what the three Register calls wrote. Passing false makes an absent key not an
            // error.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                hklm.DeleteSubKeyTree($@"Software\Classes\CLSID\{DirectShowClsid}", false);
                hklm.DeleteSubKeyTree($@"Software\Classes\CLSID\{{860BB310-5D01-11D0-BD3B-00A0C911CE86}}\Instance\{DirectShowClsid}", false);
                hklm.DeleteSubKeyTree($@"Software\Classes\CLSID\{MfClsid}", false);
                hklm.DeleteSubKeyTree(UninstallKey, false);
            }
            if (Directory.Exists(MachineFolder))
                foreach (string file in Directory.GetFiles(MachineFolder))
                {
                    // A file that cannot be deleted now, such as a DLL a host still has loaded, is
                    // renamed and queued for deletion at restart.
                    try { File.Delete(file); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { DeleteAtRestart(file); }
                }
            // Directory.Delete is non-recursive and throws an IOException while files remain, so
            // the folder is then queued for restart deletion.
            try { Directory.Delete(MachineFolder); }
            catch (IOException) { MoveFileEx(MachineFolder, null, 0x4); }
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { return 5; }
    }

    private static void DeleteAtRestart(string file)
    {
        // A name already carrying .old- is kept. Otherwise a tick-count suffix is added, so
        // version.txt becomes version.txt.old-5234871.
        string renamed = file.Contains(".old-", StringComparison.Ordinal) ? file : $"{file}.old-{Environment.TickCount64}";
        // If the rename fails, the file is left as is and nothing is queued.
        try { if (renamed != file) File.Move(file, renamed); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        MoveFileEx(renamed, null, 0x4);
    }

    /// <summary>
    /// Writes the class name, the in-process server path with the Both threading model, and, when
    /// category is true, a category instance holding FriendlyName and CLSID.
    /// </summary>
    private static void Register(RegistryView view, string clsid, string name, string dll, bool category)
    {
        using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using (RegistryKey clsidKey = hklm.CreateSubKey($@"Software\Classes\CLSID\{clsid}")!)
            clsidKey.SetValue(null, name);
        using (RegistryKey server = hklm.CreateSubKey($@"Software\Classes\CLSID\{clsid}\InprocServer32")!)
        {
            server.SetValue(null, dll);
            server.SetValue("ThreadingModel", "Both");
        }
        if (!category) return;
        using RegistryKey registration = hklm.CreateSubKey($@"Software\Classes\CLSID\{{860BB310-5D01-11D0-BD3B-00A0C911CE86}}\Instance\{clsid}")!;
        registration.SetValue("FriendlyName", name);
        registration.SetValue("CLSID", clsid);
    }
}
