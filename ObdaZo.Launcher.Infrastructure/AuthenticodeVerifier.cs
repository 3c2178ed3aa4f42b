/*
 * Checks a file's Authenticode signature through the Windows WinVerifyTrust API, with no user
 * interface, and reports true only when the result code is zero. The path is copied into a
 * file-info struct. That struct is marshalled into unmanaged memory and pointed to by the trust
 * data. A second call then closes the verification state, and the finally block frees both
 * unmanaged blocks.
 */
using System.Runtime.InteropServices;
namespace ObdaZo.Launcher.Infrastructure;
internal static class AuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref WinTrustData data);
    public static bool IsTrusted(string path)
    {
        // The path is copied to unmanaged UTF-16 memory, which the finally block frees with
        // FreeCoTaskMem.
        var file = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = Marshal.StringToCoTaskMemUni(path) };
        var fileData = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, fileData, false);
            // UiChoice 2 suppresses any dialog, UnionChoice 1 selects the file pointer, and
            // StateAction 1 runs the verification.
            var data = new WinTrustData { Size = (uint)Marshal.SizeOf<WinTrustData>(), UiChoice = 2, RevocationChecks = 0, UnionChoice = 1, File = fileData, StateAction = 1, ProviderFlags = 0x80 };
            var action = GenericVerifyV2;
            var result = WinVerifyTrust(nint.Zero, ref action, ref data);
            // StateAction 2 closes the state left in data by the first call; its result is
            // ignored.
            data.StateAction = 2;
            WinVerifyTrust(nint.Zero, ref action, ref data);
            return result == 0;
        }
        finally { Marshal.DestroyStructure<WinTrustFileInfo>(fileData); Marshal.FreeHGlobal(fileData); Marshal.FreeCoTaskMem(file.FilePath); }
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WinTrustData { public uint Size; public nint PolicyCallbackData; public nint SipClientData; public uint UiChoice; public uint RevocationChecks; public uint UnionChoice; public nint File; public uint StateAction; public nint StateData; public nint UrlReference; public uint ProviderFlags; public uint UiContext; public nint SignatureSettings; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WinTrustFileInfo { public uint Size; public nint FilePath; public nint FileHandle; public nint KnownSubject; }
}
