using System.Runtime.InteropServices;

namespace WallpaperMusic;

public sealed partial class ProcessAudioCapture
{
    /// <summary>
    /// The COM IAgileObject marker: it tells the audio service that the completion handler may be
    /// called from any apartment. NAudio keeps its own declaration internal, so it is declared here.
    /// </summary>
    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAgileObject
    {
    }
}
