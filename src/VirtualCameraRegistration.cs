/*
 * Registers the DirectShow filter under HKCU in each registry view that has a matching DLL, and
 * reports whether that succeeded.
 */
using System.IO;
using Microsoft.Win32;

namespace TelreRen;

/// <summary>
/// Registers the DirectShow capture filter for the current user, which needs
/// no elevation.
/// </summary>
public static class VirtualCameraRegistration
{
    public const string Clsid = "{C6B1F7D2-5A3E-4F8B-9E21-6D4A0B37A1F5}";
    private const string Category = "{860BB310-5D01-11D0-BD3B-00A0C911CE86}";
    public const string DeviceName = "TelreRen Camera";

    public static bool Ensure()
    {
        string folder = CameraFiles.Folder;
        string dll64 = Path.Combine(folder, "TelreRenCamera64.dll");
        string dll32 = Path.Combine(folder, "TelreRenCamera32.dll");
        try
        {
            // The 64-bit DLL is required and the 32-bit one optional. A missing required DLL or a
            // registry error returns false.
            if (Environment.Is64BitProcess)
            {
                if (!File.Exists(dll64)) return false;
                Register(RegistryView.Registry64, dll64);
                // 32-bit hosts load TelreRenCamera32.dll via CLSID_InprocServer32.
                if (File.Exists(dll32)) Register(RegistryView.Registry32, dll32);
                return true;
            }

            if (!File.Exists(dll32)) return false; // 32-bit TelreRen can only serve 32-bit hosts
            Register(RegistryView.Registry32, dll32);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return false;
        }
    }

    private static void Register(RegistryView registryView, string dll)
    {
        using RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView);
        using (RegistryKey server = hkcu.CreateSubKey($@"Software\Classes\CLSID\{Clsid}\InprocServer32"))
        {
            // The path is rewritten only when absent or different ignoring case, so a matching
            // entry stays untouched.
            if (server.GetValue(null) is not string current || !string.Equals(current, dll, StringComparison.OrdinalIgnoreCase)) server.SetValue(null, dll);
            server.SetValue("ThreadingModel", "Both");
        }
        using (RegistryKey filter = hkcu.CreateSubKey($@"Software\Classes\CLSID\{Clsid}"))
            filter.SetValue(null, DeviceName);
        using RegistryKey category = hkcu.CreateSubKey($@"Software\Classes\CLSID\{Category}\Instance\{Clsid}");
        category.SetValue("FriendlyName", DeviceName);
        category.SetValue("CLSID", Clsid);
    }
}
