/*
 * Decides which running process counts as the music source, lists processes through the Toolhelp
 * snapshot API, stores imported background images, and holds self-tests for audio isolation and
 * source selection. AudioSourcePolicy maps a now-playing source string or an explicit choice to a
 * known player name, rejects communication apps, and picks the topmost process of that name. The
 * diagnostics launch two copies of this executable as tone generators kept in step by named
 * events. They capture each copy by process id and use a single-bin DFT to measure whether only
 * the selected process is heard.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave; using NAudio.Wave.SampleProviders; using System.Net.Http; using System.Security.Cryptography; using System.Text.Json; using System.Threading.Tasks;
namespace WallpaperMusic;
internal sealed record AudioProcess(int Id, int Parent, string Name);
internal static class AudioSourcePolicy
{
 /// <summary>
 /// Sequential Unicode layout matching the wide Toolhelp process entry; Exe is a fixed
 /// 260-character buffer, and Size must hold the struct size before each call.
 /// </summary>
 [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct ProcessEntry{public uint Size,Usage,Pid;public nuint Heap;public uint Module,Threads,Parent;public int Priority;public uint Flags;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)]public string Exe;}
 [DllImport("kernel32.dll",SetLastError=true)]static extern nint CreateToolhelp32Snapshot(uint flags,uint process);[DllImport("kernel32.dll",EntryPoint="Process32FirstW",CharSet=CharSet.Unicode)]static extern bool Process32First(nint snapshot,ref ProcessEntry entry);[DllImport("kernel32.dll",EntryPoint="Process32NextW",CharSet=CharSet.Unicode)]static extern bool Process32Next(nint snapshot,ref ProcessEntry entry);[DllImport("kernel32.dll")]static extern bool CloseHandle(nint handle);
 /// <summary>
 /// Known players and browsers, keyed by lower-case process name without extension, each with a
 /// display label. The order matters to Match, which returns the first name contained in the source
 /// string.
 /// </summary>
 internal static readonly (string ProcessName,string Label)[] Sources={("spotify","Spotify"),("applemusic","Apple Music"),("music.ui","Windows Media Player"),("microsoft.media.player","Windows Media Player"),("wmplayer","Windows Media Player (klassisch)"),("vlc","VLC"),("foobar2000","foobar2000"),("musicbee","MusicBee"),("aimp","AIMP"),("winamp","Winamp"),("chrome","Google Chrome"),("msedge","Microsoft Edge"),("firefox","Firefox"),("brave","Brave"),("opera","Opera")};
 /// <summary>
 /// A case-insensitive substring test, so variants such as DiscordCanary or ms-teams are rejected
 /// too.
 /// </summary>
 internal static bool IsCommunication(string name)=>new[]{"discord","teams","skype","zoom","slack","signal","telegram","whatsapp","webex","mumble","ts3client","teamspeak","messenger","wechat","viber","element"}.Any(part=>name.Contains(part,StringComparison.OrdinalIgnoreCase));
 /// <summary>
 /// Maps a media source identifier to a process name; for example "Spotify.exe" contains "spotify"
 /// and yields "spotify". Communication apps yield null before any other check, and a source that
 /// matches nothing also yields null.
 /// </summary>
 internal static string? Match(string source) { if(IsCommunication(source)) return null; if(source.Contains("ZuneMusic",StringComparison.OrdinalIgnoreCase)) return "music.ui"; if(source.Contains("MicrosoftEdge",StringComparison.OrdinalIgnoreCase)) return "msedge"; return Sources.Select(item=>item.ProcessName).FirstOrDefault(name=>source.Contains(name,StringComparison.OrdinalIgnoreCase)); }
 internal static AudioProcess? Select(IReadOnlyList<AudioProcess> processes,string selection,string mediaSource,bool playing)
 {
  // With "auto", the media source is used only while playing, so paused playback selects nothing.
  // Any other selection must equal a Sources process name exactly and case-sensitively; otherwise
  // the default tuple gives a null name.
  var name=selection=="auto"?(playing?Match(mediaSource):null):Sources.FirstOrDefault(item=>item.ProcessName==selection).ProcessName;
  if(string.IsNullOrEmpty(name)||IsCommunication(name)) return null;
  // Among processes with that name, where music.ui also matches microsoft.media.player, any whose
  // parent is another match is skipped, which keeps the top of each process tree; the lowest id
  // wins. In the unit-test snapshot, spotify 11 has parent 10, so 10 is returned.
  var roots=processes.Where(process=>process.Name.Equals(name,StringComparison.OrdinalIgnoreCase)||(name=="music.ui"&&process.Name.Equals("microsoft.media.player",StringComparison.OrdinalIgnoreCase))).ToArray();var ids=roots.Select(process=>process.Id).ToHashSet();return roots.Where(process=>!ids.Contains(process.Parent)).OrderBy(process=>process.Id).FirstOrDefault();
 }
 internal static IReadOnlyList<AudioProcess> Snapshot()
 {
  // A failed snapshot returns an empty list, which makes Select return null.
  var result=new List<AudioProcess>();var snapshot=CreateToolhelp32Snapshot(2,0);if(snapshot==new IntPtr(-1))return result;
  // Size is written before the first call and restored after each entry; names lose their
  // extension so they compare with Sources.
  try{var entry=new ProcessEntry{Size=(uint)Marshal.SizeOf<ProcessEntry>(),Exe=""};if(Process32First(snapshot,ref entry)){do{result.Add(new((int)entry.Pid,(int)entry.Parent,Path.GetFileNameWithoutExtension(entry.Exe)));entry.Size=(uint)Marshal.SizeOf<ProcessEntry>();}while(Process32Next(snapshot,ref entry));}}finally{CloseHandle(snapshot);}
  return result;
 }
} 
public static class BackgroundImageStore
{
 /// <summary>
 /// The image is decoded first, so a file with a valid extension but unreadable content is
 /// rejected. Naming by the first 16 hex digits of the content hash means an image imported twice
 /// is copied only once. The decoder reads from a stream closed on return, so the source file isn't
 /// left locked.
 /// </summary>
 public static string Import(string source) { source=Path.GetFullPath(source);var extension=Path.GetExtension(source).ToLowerInvariant(); if(extension is not(".png"or".jpg"or".jpeg"or".bmp"))throw new InvalidOperationException("Bitte eine PNG-, JPG- oder BMP-Datei wählen.");using var image=File.OpenRead(source);var frame=System.Windows.Media.Imaging.BitmapFrame.Create(image,System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,System.Windows.Media.Imaging.BitmapCacheOption.None);if(frame.PixelWidth<=0||frame.PixelHeight<=0)throw new InvalidOperationException("Bild kann nicht gelesen werden.");using var input=File.OpenRead(source);var hash=Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant()[..16];var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"WallpaperMusic","Backgrounds");Directory.CreateDirectory(folder);var target=Path.Combine(folder,"Background-"+hash+extension);if(!File.Exists(target))File.Copy(source,target);return target; }
}
internal static class AudioIsolationDiagnostics
{
 /// <summary>
 /// Runs in a child process. Once the first event is set, it plays a faint 220 Hz sine (music) or
 /// 880 Hz sine (other) for 1.2 s. After the second event, only the other process plays again.
 /// Either wait giving up after 12 s ends the probe.
 /// </summary>
 internal static async Task ProbeAsync(bool music,string first,string second)
 {
  using var phase1=EventWaitHandle.OpenExisting(first);using var phase2=EventWaitHandle.OpenExisting(second);using var output=new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared,false,30);
  var generator=new SignalGenerator(48000,2){Type=SignalGeneratorType.Sin,Frequency=music?220:880,Gain=.006};output.Init(generator.ToWaveProvider());
  if(!await Task.Run(()=>phase1.WaitOne(TimeSpan.FromSeconds(12))))return;output.Play();await Task.Delay(1200);output.Stop();
  if(!await Task.Run(()=>phase2.WaitOne(TimeSpan.FromSeconds(12))))return;if(!music)output.Play();await Task.Delay(1200);output.Stop();
 }
 internal static async Task RunAsync()
 {
  // A random GUID makes the event names unique to each run; manual-reset events stay signalled, so
  // both children see each Set.
  var name=@"Local\WallpaperMusic.AudioTest."+Guid.NewGuid().ToString("N");using var first=new EventWaitHandle(false,EventResetMode.ManualReset,name+".one");using var second=new EventWaitHandle(false,EventResetMode.ManualReset,name+".two");
  Process Start(string kind)=>Process.Start(new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,WindowStyle=ProcessWindowStyle.Hidden,ArgumentList={"--audio-probe",kind,name+".one",name+".two"}})!;
  using var music=Start("music");using var other=Start("other");var samples=new List<float>();var gate=new object();Exception? failure=null;
  var reference=new List<float>();
  // Both captures must report Ready within 10 s. The music capture's samples during the 1 s in
  // which both tones play form the mixed set.
  using var capture=new ProcessAudioCapture(music.Id,data=>{lock(gate)samples.AddRange(data);},ex=>failure=ex);using var referenceCapture=new ProcessAudioCapture(other.Id,data=>{lock(gate)reference.AddRange(data);},ex=>failure=ex);await Task.WhenAll(capture.Ready,referenceCapture.Ready).WaitAsync(TimeSpan.FromSeconds(10));await Task.Delay(500);first.Set();await Task.Delay(1000);float[] mixed;lock(gate)mixed=samples.ToArray();
  // Phase two clears the buffers at the signal and again 250 ms later to drop any tail of phase
  // one, then collects 650 ms while only the other process plays.
  await Task.Delay(500);lock(gate){samples.Clear();reference.Clear();}second.Set();await Task.Delay(250);lock(gate){samples.Clear();reference.Clear();}await Task.Delay(650);float[] excluded,otherOnly;lock(gate){excluded=samples.ToArray();otherOnly=reference.ToArray();}
  // A capture error from either callback is rethrown only after collection has finished.
  if(failure!=null)throw failure;
  double musicLevel=Goertzel(mixed,220),leakedLevel=Goertzel(mixed,880),excludedRms=excluded.Length==0?0:Math.Sqrt(excluded.Average(value=>(double)value*value));await music.WaitForExitAsync();await other.WaitForExitAsync();
  double otherLevel=Goertzel(otherOnly,880);var text=$"Music220Hz={musicLevel:F8}; Excluded880Hz={leakedLevel:F8}; OnlyExcludedRms={excludedRms:F8}; OtherActuallyPlaying880Hz={otherLevel:F8}; Samples={mixed.Length}/{excluded.Length}";
  // Passes only if both children exit with 0 and each tone reaches 0.00003. The 880 Hz leakage
  // into the music capture must also stay under 5% of the 220 Hz level. The music capture's RMS
  // while only the other process plays must be at most 0.00005.
  if(music.ExitCode!=0||other.ExitCode!=0||musicLevel<.00003||otherLevel<.00003||leakedLevel>musicLevel*.05||excludedRms>.00005)throw new InvalidOperationException("Audio-Isolation fehlgeschlagen: "+text);
  // The report path is relative, so it lands in the current directory.
  File.WriteAllText("audio-isolation-test.txt","PASS: selected process audible; simultaneous unrelated process excluded; unrelated process alone produces silence.\n"+text);
 }
 internal static void UnitTests(string folder)
 {
  // The parent links let Select's topmost-process rule be checked: 11 is a child of spotify 10,
  // and 21 a child of Discord 20.
  AudioProcess[] snapshot={new(10,1,"spotify"),new(11,10,"spotify"),new(20,1,"Discord"),new(21,20,"Discord"),new(30,1,"ms-teams"),new(40,1,"chrome")};
  if(AudioSourcePolicy.Select(snapshot,"auto","Spotify.exe",true)?.Id!=10||AudioSourcePolicy.Select(snapshot,"auto","Spotify.exe",false)is not null)throw new InvalidOperationException("Musik-App oder pausierte Wiedergabe falsch gewählt.");
  // Each communication name, and "unknown", must be refused both as media source under auto and as
  // explicit selection.
  foreach(var source in new[]{"Discord","DiscordCanary","ms-teams","Zoom","Skype","WhatsApp","slack","Telegram","unknown"}) if(AudioSourcePolicy.Select(snapshot,"auto",source,true)is not null||AudioSourcePolicy.Select(snapshot,source,source,true)is not null)throw new InvalidOperationException("Kommunikations-App wird als Musikquelle akzeptiert: "+source);
  // An explicit spotify choice wins over a Discord media source, and a browser source under auto
  // is accepted.
  if(AudioSourcePolicy.Select(snapshot,"spotify","Discord",true)?.Id!=10||AudioSourcePolicy.Select(snapshot,"auto","Chrome",true)?.Id!=40)throw new InvalidOperationException("Explizite Musikquelle oder Browserquelle fehlerhaft.");
  // The target is made read-only, so ReplaceInstalledFile must succeed despite that attribute.
  var installerSource=Path.Combine(folder,"installer-source.bin");var target=Path.Combine(folder,"installer-target.bin");File.WriteAllText(installerSource,"new");File.WriteAllText(target,"old");File.SetAttributes(target,FileAttributes.ReadOnly);
  InstallationService.ReplaceInstalledFile(installerSource,target);
  if(File.ReadAllText(target)!="new")throw new InvalidOperationException("Installationsdatei wurde nicht sicher ersetzt.");
  // While a reader holds the target open with only read sharing, replacement is expected to throw
  // IOException and keep the previous content.
  using(new FileStream(target,FileMode.Open,FileAccess.Read,FileShare.Read)){var blocked=false;try{InstallationService.ReplaceInstalledFile(installerSource,target);}catch(IOException){blocked=true;}if(!blocked||File.ReadAllText(target)!="new")throw new InvalidOperationException("Gesperrte Installationsdatei wird beschädigt.");}
 }
 internal static double Goertzel(float[] input,double frequency)
 {
  // Correlates the input with a cosine and a sine at the given frequency, assuming 48000 Hz, and
  // scales by 2/N. A sine of amplitude A at that frequency therefore returns about A, and empty
  // input gives 0.
  if(input.Length==0)return 0;double re=0,im=0;for(int i=0;i<input.Length;i++){double angle=2*Math.PI*frequency*i/48000;re+=input[i]*Math.Cos(angle);im+=input[i]*Math.Sin(angle);}return 2*Math.Sqrt(re*re+im*im)/input.Length;
 }
}
