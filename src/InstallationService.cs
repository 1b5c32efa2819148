/*
 * Installs, registers, auto-starts and uninstalls the app for the current user only, using a
 * folder under local application data and keys under HKEY_CURRENT_USER. Install stops any running
 * copy through a named event and mutex, then replaces each file through a staged copy and backup.
 * It records every copied file in a JSON manifest and writes the uninstall entry, Start-menu
 * shortcut and Run value. Uninstall works in two steps: BeginUninstall copies the manifest's files
 * to a temporary folder and launches that copy, and CompleteUninstall then deletes exactly the
 * files the manifest lists. Every manifest path passes through SafeFile, so it must resolve inside
 * its target folder.
 */
using System.IO;
using Microsoft.Win32;

namespace WallpaperMusic;

public static class InstallationService
{
    private const string AppId="WallpaperMusic.Desktop";
    private const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WallpaperMusic.Desktop";
    public static string InstallFolder=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Wallpaper Music");
    public static string InstalledExe=>Path.Combine(InstallFolder,"WallpaperMusic.exe");
    private static string ManifestPath=>Path.Combine(InstallFolder,"installation.json");
    private static string ShortcutPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Wallpaper Music.lnk");
    /// <summary>
    /// Both files are required, so a folder holding only the executable counts as not installed,
    /// and uninstall refuses to run on it.
    /// </summary>
    public static bool IsInstalled=>File.Exists(InstalledExe)&&File.Exists(ManifestPath);
    /// <summary>
    /// Any exception from the runtime probe, or an empty version string, is reported as no runtime
    /// available.
    /// </summary>
    public static bool HasWebView2Runtime { get { try { return !string.IsNullOrEmpty(Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString()); } catch { return false; } } }
    public static void OpenWebView2Download() { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/#download-section"){UseShellExecute=true}); }
    /// <summary>
    /// This is true when the current process was started from the installed path, compared
    /// case-insensitively after full-path normalisation.
    /// </summary>
    public static bool IsRunningInstalled=>string.Equals(Path.GetFullPath(Environment.ProcessPath!),Path.GetFullPath(InstalledExe),StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is true only when the Run value matches the exact command SetAutoStart writes,
    /// including the quotes and the flag; a missing key or value yields false.
    /// </summary>
    public static bool AutoStartEnabled { get { using var k=Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue(AppId)?.ToString()==$"\"{InstalledExe}\" --wallpaper-only"; } }
    public static void SetAutoStart(bool enabled)
    {
        using var k=Registry.CurrentUser.CreateSubKey(RunKey);
        // Enabling requires a complete installation, so the Run entry never points at a missing
        // executable; disabling passes false so that an absent value is not an error.
        if(enabled) {if(!IsInstalled) throw new InvalidOperationException("Bitte die App zuerst fest installieren."); k.SetValue(AppId,$"\"{InstalledExe}\" --wallpaper-only");}
        else k.DeleteValue(AppId,false);
    }
    public static string Install(bool autoStart=true)
    {
        var source=Path.GetFullPath(AppContext.BaseDirectory);
        var target=Path.GetFullPath(InstallFolder);
        // When the installed executable itself is running, copying is skipped because it would
        // overwrite its own files; only the registry entries, shortcut and Run value are
        // refreshed.
        if(!IsRunningInstalled)
        {
            // Running instances are stopped first, so installed files are less likely to be locked
            // while they are replaced.
            SignalQuit(); WaitUntilStopped(); Directory.CreateDirectory(target);
            // The old manifest is read before any file is overwritten so that its entries can be
            // carried into the new one.
            var files=new List<string>(); var old=File.Exists(ManifestPath)?ReadManifest().Files:Array.Empty<string>();
            var manifest=new List<(string Source,string Relative)>{(Environment.ProcessPath!,"WallpaperMusic.exe")};
            // The running executable is always copied. Libraries and the two runtime JSON files
            // are added only when WallpaperMusic.dll sits beside it; reparse points are skipped so
            // linked folders are not followed.
            if(File.Exists(Path.Combine(source,"WallpaperMusic.dll")))foreach(var file in Directory.EnumerateFiles(source,"*",new EnumerationOptions{RecurseSubdirectories=true,AttributesToSkip=FileAttributes.ReparsePoint,IgnoreInaccessible=false}))
            {
                var relative=Path.GetRelativePath(source,file);
                if(!Path.GetExtension(file).Equals(".dll",StringComparison.OrdinalIgnoreCase)&&relative is not ("WallpaperMusic.deps.json" or "WallpaperMusic.runtimeconfig.json")) continue;
                manifest.Add((file,relative));
            }
            foreach(var (sourceFile,relative) in manifest)
            {
                var destination=SafeFile(target,relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                var existingBackup=ReplaceInstalledFile(sourceFile,destination);
                files.Add(relative);
                // A backup that could not be deleted is recorded as well, so uninstall will also
                // remove it.
                if(existingBackup is not null) files.Add(Path.GetRelativePath(target,existingBackup));
            }
            // Entries from the previous manifest stay tracked if their file still exists. Example:
            // an old library that the new package no longer ships is kept in the list rather than
            // orphaned.
            files.AddRange(old.Where(relative=>!files.Contains(relative,StringComparer.OrdinalIgnoreCase)&&File.Exists(SafeFile(target,relative))));
            // ReadManifest rejects any manifest without the executable, so one is never written
            // without it.
            if(!files.Contains("WallpaperMusic.exe",StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("Das Installationspaket enthält keine Startdatei.");
            File.WriteAllText(ManifestPath,System.Text.Json.JsonSerializer.Serialize(new InstallManifest(AppId,UpdateProtocol.VersionText,files.ToArray())));
        }
        // This entry makes the app appear in the Windows installed-apps list; removal there runs
        // the installed executable with the uninstall flag.
        using(var key=Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName","Wallpaper Music");
            key.SetValue("DisplayVersion",UpdateProtocol.VersionText);
            key.SetValue("Publisher","Personal Desktop Apps");
            key.SetValue("InstallLocation",target);
            key.SetValue("DisplayIcon",InstalledExe);
            key.SetValue("UninstallString",$"\"{InstalledExe}\" --uninstall");
            key.SetValue("NoModify",1,RegistryValueKind.DWord);
            key.SetValue("NoRepair",1,RegistryValueKind.DWord);
        }
        CreateShortcut();
        SetAutoStart(autoStart);
        return InstalledExe;
    }
    internal static string? ReplaceInstalledFile(string source,string destination)
    {
        // Stage the complete replacement before touching the installed file.
        var staged=$"{destination}.{Guid.NewGuid():N}.pending";
        var backup=$"{destination}.previous-{Guid.NewGuid():N}";
        File.Copy(source,staged);
        try
        {
            Exception? last=null;
            // This allows up to 12 attempts with a 150 ms pause after each IO or access failure,
            // roughly 1.8 seconds, before giving up.
            for(var attempt=0;attempt<12;attempt++)
            {
                try
                {
                    if(File.Exists(destination))
                    {
                        var attributes=File.GetAttributes(destination);
                        // The read-only flag is cleared first, otherwise the move below could
                        // fail.
                        if((attributes&FileAttributes.ReadOnly)!=0) File.SetAttributes(destination,attributes&~FileAttributes.ReadOnly);
                        File.Move(destination,backup);
                    }
                    try{File.Move(staged,destination);}
                    catch{if(File.Exists(backup)&&!File.Exists(destination))File.Move(backup,destination);throw;}
                    try{if(File.Exists(backup))File.Delete(backup);}catch(IOException){}catch(UnauthorizedAccessException){}
                    // The backup path is returned only when deleting it failed, which tells the
                    // caller about a leftover file it must track.
                    return File.Exists(backup)?backup:null;
                }
                catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
                {
                    last=ex;
                    Thread.Sleep(150);
                }
            }
            // The last caught exception is kept as the inner exception.
            throw new IOException("Windows blockiert die vorhandene App-Datei: "+destination+"\nBitte Wallpaper Music auf diesem PC im Infobereich vollständig beenden und die neue EXE erneut aus Downloads starten. Alternativ ist ‚Nur testen‘ möglich. Windows-Dateirechte oder eine externe Dateisperre müssen gegebenenfalls auf diesem PC geprüft werden.",last);
        }
        finally{if(File.Exists(staged))File.Delete(staged);}
    }
    public static void Start(string path,params string[] arguments)
    {
        // Arguments go through ArgumentList so each one is quoted individually, and the working
        // directory is set to the executable's own folder.
        var psi=new System.Diagnostics.ProcessStartInfo(path){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(path)!,WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden};
        foreach(var a in arguments) psi.ArgumentList.Add(a);
        System.Diagnostics.Process.Start(psi);
    }
    public static void SignalQuit()
    {
        // Setting the named event asks a running instance to quit; if no instance has created it,
        // there is nothing to signal.
        try{using var evt=EventWaitHandle.OpenExisting(@"Local\WallpaperMusic.Quit");evt.Set();}
        catch(WaitHandleCannotBeOpenedException){}
    }
    private static void WaitUntilStopped()
    {
        // Holding the mutex means the other instance has released it. An abandoned mutex, left by
        // a process that died, counts as acquired, and it is released again at once because it is
        // only a probe.
        if(System.Threading.Mutex.TryOpenExisting(@"Local\WallpaperMusic.Desktop",out var mutex))
        using(mutex)
        {
            var acquired=false;
            try{acquired=mutex.WaitOne(TimeSpan.FromSeconds(10));}
            catch(AbandonedMutexException){acquired=true;}
            if(!acquired)throw new InvalidOperationException("Eine ältere Version läuft noch. Bitte Wallpaper Music im Infobereich beenden und die Installation erneut starten.");
            mutex.ReleaseMutex();
        }
        // As a second check, it waits for any process of that name whose executable is the
        // installed path. Processes whose module path cannot be read are skipped, and the current
        // process is skipped too.
        foreach(var process in System.Diagnostics.Process.GetProcessesByName("WallpaperMusic"))
        using(process)
        {
            if(process.Id==Environment.ProcessId)continue;
            string? path;
            try{path=process.MainModule?.FileName;}catch{continue;}
            if(!string.Equals(path,InstalledExe,StringComparison.OrdinalIgnoreCase))continue;
            if(!process.WaitForExit(10_000))throw new InvalidOperationException("Die installierte App wird noch beendet. Bitte die Aktualisierung erneut starten.");
        }
    }
    private static void CreateShortcut()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ShortcutPath)!);
        // WScript.Shell is used through late-bound COM calls, so no interop assembly is needed.
        var shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")??throw new InvalidOperationException("Windows-Verknüpfungen sind nicht verfügbar."))!;
        var link=shell.GetType().InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,[ShortcutPath])!;
        try{
            // An existing shortcut that already targets the installed executable is left
            // untouched.
            if(File.Exists(ShortcutPath)&&string.Equals(link.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.GetProperty,null,link,null) as string,InstalledExe,StringComparison.OrdinalIgnoreCase))return;
            link.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.SetProperty,null,link,[InstalledExe]);
            link.GetType().InvokeMember("WorkingDirectory",System.Reflection.BindingFlags.SetProperty,null,link,[InstallFolder]);
            link.GetType().InvokeMember("Description",System.Reflection.BindingFlags.SetProperty,null,link,["Dein Desktop im Takt deiner Musik"]);
            link.GetType().InvokeMember("IconLocation",System.Reflection.BindingFlags.SetProperty,null,link,[$"{InstalledExe},0"]);
            link.GetType().InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,link,null);
        }finally{System.Runtime.InteropServices.Marshal.ReleaseComObject(link);System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);}
    }

    public static void BeginUninstall()
    {
        if(!IsInstalled)throw new InvalidOperationException("Keine Installation gefunden.");
        var manifest=ReadManifest();
        // A fresh folder name makes the non-overwriting File.Copy below safe from name clashes.
        var protectedCopy=Path.Combine(Path.GetTempPath(),"WallpaperMusic-Uninstall-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(protectedCopy);
        foreach(var relative in manifest.Files)
        {
            var source=SafeFile(InstallFolder,relative);
            var destination=SafeFile(protectedCopy,relative);
            if(!File.Exists(source))continue;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source,destination,false);
        }
        // The copy runs outside the install folder, so the installed files are not held open by
        // the process that deletes them.
        Start(Path.Combine(protectedCopy,"WallpaperMusic.exe"),"--uninstall-cleanup");
    }
    public static void CompleteUninstall()
    {
        // The manifest is read before anything is removed, because it is the only list of files to
        // delete.
        var manifest=ReadManifest();
        SignalQuit();WaitUntilStopped();SetAutoStart(false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey,false);
        if(File.Exists(ShortcutPath))File.Delete(ShortcutPath);
        foreach(var relative in manifest.Files)
        {
            var file=SafeFile(InstallFolder,relative);
            // Each file gets up to 20 delete attempts with 150 ms pauses for IO errors; a file
            // still present afterwards stops the uninstall.
            for(var attempt=0;attempt<20 && File.Exists(file);attempt++)
            {
                try{File.Delete(file);}catch(IOException){System.Threading.Thread.Sleep(150);}
            }
            if(File.Exists(file))throw new IOException("Datei noch in Benutzung: "+relative);
        }
        File.Delete(ManifestPath);
        // Longer paths are handled first, so nested folders are emptied and removed before their
        // parents; only empty folders are deleted.
        foreach(var directory in Directory.EnumerateDirectories(InstallFolder,"*",new EnumerationOptions{RecurseSubdirectories=true,AttributesToSkip=FileAttributes.ReparsePoint}).OrderByDescending(d=>d.Length))
            if(!Directory.EnumerateFileSystemEntries(directory).Any())Directory.Delete(directory);
        if(!Directory.EnumerateFileSystemEntries(InstallFolder).Any())Directory.Delete(InstallFolder);
    }
    private static InstallManifest ReadManifest(){
        var m=System.Text.Json.JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(ManifestPath));
        // The file must carry this app's ID and list the executable, otherwise it is rejected.
        if(m?.AppId!=AppId||!m.Files.Contains("WallpaperMusic.exe",StringComparer.OrdinalIgnoreCase))throw new InvalidOperationException("Ungültiger Installationsnachweis.");return m;}
    internal static string SafeFile(string folder,string relative)
    {
        // The trailing separator stops a sibling folder from passing the prefix check. Example:
        // with root "…\Wallpaper Music\", a path that resolves to "…\Wallpaper Music2\x.dll" is
        // rejected.
        var root=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if(Path.IsPathRooted(relative))throw new InvalidOperationException("Absoluter Dateipfad im Paket.");
        var full=Path.GetFullPath(Path.Combine(root,relative));
        if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Dateipfad verlässt den App-Ordner.");
        // Every existing parent folder between the file and the root is checked, and any reparse
        // point such as a junction is refused.
        for(var parent=Path.GetDirectoryName(full);parent is not null && (parent+Path.DirectorySeparatorChar).StartsWith(root,StringComparison.OrdinalIgnoreCase);parent=Path.GetDirectoryName(parent))
            if(Directory.Exists(parent)&&(File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Verknüpfter Ordner im App-Paket.");
        return full;
    }
    private sealed record InstallManifest(string AppId,string Version,string[] Files);
}
