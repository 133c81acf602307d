namespace TelreRen;

/// <summary>The bundled virtual-camera DLLs, shipped in a folder beside the program.</summary>
public static class CameraFiles
{
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "camera");
    /// <summary>Raised with every change to the DLLs, so an older machine-wide copy is replaced.</summary>
    public const string Version = "1.0.0";
}
