/*
 * Stores, reads and removes small text secrets in the operating system's credential store, keyed
 * by a Guid and a purpose string. On macOS it builds Keychain generic-password query dictionaries
 * through CoreFoundation and Security calls. On Windows it uses the Credential Manager Cred
 * functions with a target of Service plus the account name. Both paths derive the account from
 * Account, so Get and Delete find a secret written by Set only with the same id and purpose.
 * Values travel as UTF-8 bytes, and managed byte copies are cleared after use.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace IXVALOR.Core;

public static class Secrets
{
    /// <summary>
    /// Service is a mutable static, so changing it after secrets are stored makes Get and Delete
    /// look under a different service or target name, and existing entries are no longer found.
    /// </summary>
    public static string Service = "com.prinovia.mpcinstallmanager";

    /// <summary>
    /// Set replaces any existing secret for the same id and purpose. On platforms other than macOS
    /// and Windows it throws PlatformNotSupportedException and stores nothing.
    /// </summary>
    public static void Set(Guid id, string purpose, string value)
    {
        if (OperatingSystem.IsMacOS()) { MacSet(Account(id, purpose), value); return; }
        if (OperatingSystem.IsWindows())
        {
            var data = Encoding.UTF8.GetBytes(value);
            // The UTF-8 bytes are copied into unmanaged memory because the Credential struct
            // passes the blob as a raw pointer.
            var blob = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, blob, data.Length);
                // The target name joins Service and the account, for example Service + "/login/" +
                // the hyphenated id; Get and Delete rebuild exactly this string.
                var cred = new Credential { Type = 1, TargetName = Service + "/" + Account(id, purpose),
                    CredentialBlobSize = (uint)data.Length, CredentialBlob = blob, Persist = 2,
                    UserName = "IXVALOR Install Manager" };
                // CredWrite reports failure only through its return value, so the Win32 error code
                // is read right after the call, which SetLastError on the import makes available.
                if (!CredWrite(ref cred, 0)) throw new InvalidOperationException("Credential Manager: " + Marshal.GetLastWin32Error());
            }
            finally { Marshal.Copy(new byte[data.Length], 0, blob, data.Length); Marshal.FreeHGlobal(blob); Array.Clear(data); }
            return;
        }
        throw new PlatformNotSupportedException(UiText.Get("Сохранение паролей доступно на macOS и Windows."));
    }
    /// <summary>
    /// Get returns null when no entry exists and on platforms other than macOS and Windows. On
    /// macOS an absent item also gives null, but other Keychain errors throw.
    /// </summary>
    public static string? Get(Guid id, string purpose)
    {
        if (OperatingSystem.IsMacOS()) return MacGet(Account(id, purpose));
        if (OperatingSystem.IsWindows())
        {
            // CredRead allocates the structure it returns, so it must be released with CredFree,
            // which the finally block does even if decoding throws.
            if (!CredRead(Service + "/" + Account(id, purpose), 1, 0, out var p)) return null;
            try
            {
                var c = Marshal.PtrToStructure<Credential>(p);
                var bytes = new byte[c.CredentialBlobSize];
                Marshal.Copy(c.CredentialBlob, bytes, 0, bytes.Length);
                // The blob is decoded as UTF-8 to match Set, and the temporary byte array is
                // cleared before returning; the returned string itself cannot be cleared.
                var value = Encoding.UTF8.GetString(bytes); Array.Clear(bytes); return value;
            }
            finally { CredFree(p); }
        }
        return null;
    }
    public static void Delete(Guid id, string purpose)
    {
        if (OperatingSystem.IsMacOS())
        {
            // Status -25300 is the same value MacSet and MacGet treat as an absent item, so
            // deleting a missing secret succeeds; any other nonzero status throws after the query
            // is released.
            var q = MacQuery(Account(id, purpose)); try { var s = SecItemDelete(q); if (s != 0 && s != -25300) throw new InvalidOperationException("Keychain: " + s); } finally { CFRelease(q); }
        }
        else if (OperatingSystem.IsWindows()) CredDelete(Service + "/" + Account(id, purpose), 1, 0);
    }

    /// <summary>
    /// The purpose comes first and the id is in hyphenated D format, so purpose "login" gives
    /// "login/" followed by the 36-character id.
    /// </summary>
    private static string Account(Guid id, string purpose) => purpose + "/" + id.ToString("D");

    /// <summary>
    /// The field order and types follow the native credential structure with sequential layout, so
    /// they must not change; the two string fields are marshalled as wide strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        [MarshalAs(UnmanagedType.LPWStr)] public string TargetName;
        public IntPtr Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        [MarshalAs(UnmanagedType.LPWStr)] public string UserName;
    }

    [DllImport("Advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential c, uint flags);
    [DllImport("Advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr result);
    [DllImport("Advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);
    [DllImport("Advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr value);

    /// <summary>
    /// These framework imports are only reached from branches guarded by OperatingSystem.IsMacOS.
    /// </summary>
    private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string SEC = "/System/Library/Frameworks/Security.framework/Security";
    [DllImport(CF)] private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, uint encoding);
    [DllImport(CF)] private static extern IntPtr CFDictionaryCreateMutable(IntPtr allocator, IntPtr capacity, IntPtr keys, IntPtr values);
    [DllImport(CF)] private static extern void CFDictionarySetValue(IntPtr dictionary, IntPtr key, IntPtr value);
    [DllImport(CF)] private static extern IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, IntPtr length);
    [DllImport(CF)] private static extern IntPtr CFDataGetLength(IntPtr data);
    [DllImport(CF)] private static extern IntPtr CFDataGetBytePtr(IntPtr data);
    [DllImport(CF)] private static extern void CFRelease(IntPtr value);
    [DllImport(SEC)] private static extern int SecItemUpdate(IntPtr query, IntPtr update);
    [DllImport(SEC)] private static extern int SecItemAdd(IntPtr query, IntPtr result);
    [DllImport(SEC)] private static extern int SecItemCopyMatching(IntPtr query, out IntPtr result);
    [DllImport(SEC)] private static extern int SecItemDelete(IntPtr query);
    /// <summary>
    /// Keychain keys such as kSecClass are exported as global variables that hold CF objects, so
    /// the pointer stored at the symbol's address is read rather than the address itself.
    /// </summary>
    private static IntPtr SecurityConstant(string key) => Marshal.ReadIntPtr(NativeLibrary.GetExport(NativeLibrary.Load(SEC), key));
    private static IntPtr CreateString(string value) => CFStringCreateWithCString(IntPtr.Zero, value, 0x08000100);
    /// <summary>
    /// The standard CF type callbacks make the dictionary retain what it stores, which is why Text
    /// and MacSet can release their own references right after inserting.
    /// </summary>
    private static IntPtr Dictionary() => CFDictionaryCreateMutable(IntPtr.Zero, 0,
        NativeLibrary.GetExport(NativeLibrary.Load(CF), "kCFTypeDictionaryKeyCallBacks"),
        NativeLibrary.GetExport(NativeLibrary.Load(CF), "kCFTypeDictionaryValueCallBacks"));
    private static void Text(IntPtr q, string key, string value) { var v = CreateString(value); try { CFDictionarySetValue(q, SecurityConstant(key), v); } finally { CFRelease(v); } }
    /// <summary>
    /// The returned dictionary identifies one generic password by service and account; the caller
    /// owns it and must CFRelease it.
    /// </summary>
    private static IntPtr MacQuery(string account) { var q = Dictionary(); CFDictionarySetValue(q, SecurityConstant("kSecClass"), SecurityConstant("kSecClassGenericPassword")); Text(q, "kSecAttrService", Service); Text(q, "kSecAttrAccount", account); return q; }
    private static void MacSet(string account, string value)
    {
        var q = MacQuery(account); var attrs = Dictionary(); var data = Encoding.UTF8.GetBytes(value); var d = CFDataCreate(IntPtr.Zero, data, data.Length);
        try
        {
            CFDictionarySetValue(attrs, SecurityConstant("kSecValueData"), d);
            // Update is tried first so an existing item is replaced in place. Only on the
            // absent-item status is the data added to the query itself, so the same dictionary
            // then both identifies and creates the item through SecItemAdd.
            var status = SecItemUpdate(q, attrs);
            if (status == -25300) { CFDictionarySetValue(q, SecurityConstant("kSecValueData"), d); status = SecItemAdd(q, IntPtr.Zero); }
            if (status != 0) throw new InvalidOperationException(UiText.Get("Не удалось сохранить пароль в Keychain: ") + status);
        }
        finally { CFRelease(d); CFRelease(attrs); CFRelease(q); Array.Clear(data); }
    }
    private static string? MacGet(string account)
    {
        var q = MacQuery(account);
        try
        {
            // kSecReturnData makes SecItemCopyMatching hand back the stored bytes as a CFData that
            // the caller must release.
            CFDictionarySetValue(q, SecurityConstant("kSecReturnData"), Marshal.ReadIntPtr(NativeLibrary.GetExport(NativeLibrary.Load(CF), "kCFBooleanTrue")));
            // This setting makes a lookup that would need user authentication fail instead of
            // prompting, and that failure reaches the nonzero-status branch below.
            CFDictionarySetValue(q, SecurityConstant("kSecUseAuthenticationUI"), SecurityConstant("kSecUseAuthenticationUIFail"));
            var result = SecItemCopyMatching(q, out var data);
            if (result == -25300) return null;
            if (result != 0) throw new InvalidOperationException(UiText.Get("Нет доступа к сохранённому паролю. Введи его снова. Keychain: ") + result);
            try
            {
                // The length is bounded to 0..16384 bytes before allocating, so a negative or
                // oversized length is rejected through PackageVerifier.Require rather than used as
                // an array size.
                var length = CFDataGetLength(data); PackageVerifier.Require(length >= 0 && length <= 16384, UiText.Get("Некорректный секрет Keychain."));
                var bytes = new byte[(int)length]; Marshal.Copy(CFDataGetBytePtr(data), bytes, 0, bytes.Length);
                var value = Encoding.UTF8.GetString(bytes); Array.Clear(bytes); return value;
            }
            finally { CFRelease(data); }
        }
        finally { CFRelease(q); }
    }
}
