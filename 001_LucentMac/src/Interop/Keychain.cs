using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Lucent.Settings;

namespace Lucent.Mac.Interop;

/// <summary>
/// Reads and writes the generic kind of keychain password, the only kind of
/// secret this app needs, through the system's own <c>SecItem</c> API rather
/// than by shelling out to the <c>security</c> tool.
/// </summary>
internal static partial class Keychain
{
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <remarks><c>kCFStringEncodingUTF8</c>.</remarks>
    private const uint Utf8Encoding = 0x08000100;

    /// <remarks><c>errSecItemNotFound</c>.</remarks>
    public const int ItemNotFound = -25300;

    /// <summary>
    /// Symbols are looked up on first use, so the exports are only resolved when a keychain call is
    /// actually made.
    /// </summary>
    private static readonly Lazy<Symbols> Loaded = new(() => new Symbols());

    /// <summary>
    /// Keeps two reads that run at the same time from both adopting the same
    /// item and both writing the same claim down.
    /// </summary>
    private static readonly object OwnersGate = new();

    /// <summary>
    /// Who this build says its own team is, asked once from the running
    /// bundle's own signing rather than taken as given. Null when the bundle
    /// cannot be read this way, or says the team is not set.
    /// </summary>
    private static readonly Lazy<string?> Team = new(ReadOwnTeam);

    /// <summary>
    /// Records which (service, team) pairs this build has already adopted, one
    /// per line, so a service already on the file by another team is adopted
    /// once more.
    /// </summary>
    private static string OwnersPath =>
        Path.Combine(AppDataFolder.Path, "keychain-owners.txt");

    public static byte[]? Read(string service, string account, string label)
    {
        // Adopting happens only after a successful read, so an item that does not exist is never
        // created here.
        var secret = ReadItem(service, account);
        if (secret is not null) Adopt(service, account, label, secret);
        return secret;
    }

    private static byte[]? ReadItem(string service, string account)
    {
        var symbols = Loaded.Value;
        using var query = new CFDictionaryBuilder(symbols)
            .Add(symbols.Class, symbols.ClassGenericPassword)
            .Add(symbols.Service, service)
            .Add(symbols.Account, account)
            .Add(symbols.ReturnData, symbols.True)
            .Add(symbols.MatchLimit, symbols.MatchLimitOne);

        // On success the returned data is owned by the caller and must be released, which the
        // finally below does.
        var status = SecItemCopyMatching(query.Build(), out var data);
        // A missing item is an ordinary answer and comes back as null; any other failure status is
        // thrown.
        if (status == ItemNotFound) return null;
        if (status != 0) throw new KeychainException(status);

        try
        {
            var length = (int)CFDataGetLength(data);
            var bytes = new byte[length];
            Marshal.Copy(CFDataGetBytePtr(data), bytes, 0, length);
            return bytes;
        }
        finally
        {
            CFRelease(data);
        }
    }

    public static void Write(string service, string account, string label, byte[] secret)
    {
        // The old item is removed first because adding one that already exists fails; a delete
        // that finds nothing is fine.
        Delete(service, account);

        var symbols = Loaded.Value;
        using var entry = new CFDictionaryBuilder(symbols)
            .Add(symbols.Class, symbols.ClassGenericPassword)
            .Add(symbols.Service, service)
            .Add(symbols.Account, account)
            .Add(symbols.Label, label)
            .Add(symbols.ValueData, secret);

        // Passing zero asks for no result back, so nothing from the add needs releasing.
        var status = SecItemAdd(entry.Build(), 0);
        if (status != 0) throw new KeychainException(status);
    }

    /// <summary>
    /// Writes an item that was just read back once for this build's team, and
    /// records the claim in <see cref="OwnersPath"/> so it is not written again.
    /// </summary>
    /// <remarks>The file is never cleared.</remarks>
    private static void Adopt(string service, string account, string label, byte[] secret)
    {
        var team = Team.Value;
        // Without a known team there is no claim to record, so the item is left as read.
        if (team is null) return;

        // Example: service "player" read by team "ABC" gives the line "player<TAB>ABC"; the same
        // service under another team is a separate line and is rewritten once more.
        var claim = $"{service}\t{team}";
        lock (OwnersGate)
        {
            try
            {
                // The claim is checked and written under the same lock, so two readers cannot both
                // rewrite the item.
                if (File.Exists(OwnersPath) && File.ReadAllLines(OwnersPath).Contains(claim)) return;
                // The rewrite happens before the claim is recorded, so a failed write leaves no
                // claim and is tried again on the next read.
                Write(service, account, label, secret);

                Directory.CreateDirectory(Path.GetDirectoryName(OwnersPath)!);
                File.AppendAllLines(OwnersPath, new[] { claim });
            }
            catch (Exception ex) when (ex is KeychainException or IOException or UnauthorizedAccessException)
            {
                // Failing to adopt leaves the item as it was read, unless the rewrite removed it, in
                // which case the failure is passed on.
                if (ex is KeychainException && ReadItem(service, account) is null) throw;
            }
        }
    }

    /// <summary>
    /// Reads this running bundle's own team with <c>codesign</c>, from the
    /// <c>TeamIdentifier</c> line of its signing description.
    /// </summary>
    private static string? ReadOwnTeam()
    {
        try
        {
            // The executable sits two folders below the bundle root, in Contents/MacOS, so going
            // up twice reaches the .app folder.
            var bundle = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
            if (!bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return null;

            using var codesign = Process.Start(new ProcessStartInfo("/usr/bin/codesign")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                ArgumentList = { "-dv", "--verbose=2", bundle },
            });
            if (codesign is null) return null;

            // codesign prints its description on standard error, not standard output.
            var description = codesign.StandardError.ReadToEnd();
            // Standard error is read to the end first so the wait does not stall on a full pipe;
            // the wait is capped at five seconds.
            codesign.WaitForExit(5000);

            var line = description.Split('\n')
                .FirstOrDefault(l => l.StartsWith("TeamIdentifier=", StringComparison.Ordinal));
            var team = line?[("TeamIdentifier=".Length)..].Trim();
            // An unsigned or ad hoc bundle reports "not set", which counts as no team.
            return string.IsNullOrEmpty(team) || team == "not set" ? null : team;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    public static bool Delete(string service, string account)
    {
        var symbols = Loaded.Value;
        using var query = new CFDictionaryBuilder(symbols)
            .Add(symbols.Class, symbols.ClassGenericPassword)
            .Add(symbols.Service, service)
            .Add(symbols.Account, account);

        var status = SecItemDelete(query.Build());
        // Returns true when nothing is left to delete as well as when something was removed.
        return status is ItemNotFound or 0;
    }

    /// <summary>The system's own one-line account of <paramref name="status"/>.</summary>
    public static string Describe(int status)
    {
        try
        {
            var text = SecCopyErrorMessageString(status, 0);
            if (text == 0) return $"error {status}";
            try
            {
                // The maximum size covers every character at its longest UTF-8 form; the extra
                // byte holds the terminating zero.
                var capacity = CFStringGetMaximumSizeForEncoding(CFStringGetLength(text), Utf8Encoding) + 1;
                var buffer = Marshal.AllocHGlobal((int)capacity);
                try
                {
                    if (!CFStringGetCString(text, buffer, capacity, Utf8Encoding))
                        return $"error {status}";
                    return Marshal.PtrToStringUTF8(buffer) ?? $"error {status}";
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                CFRelease(text);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return $"error {status}";
        }
    }

    [LibraryImport(Security)]
    private static partial int SecItemAdd(nint attributes, nint result);

    [LibraryImport(Security)]
    private static partial int SecItemDelete(nint query);

    [LibraryImport(Security)]
    private static partial nint SecCopyErrorMessageString(int status, nint reserved);

    [LibraryImport(CoreFoundation)]
    private static partial nint CFStringGetLength(nint text);

    [LibraryImport(CoreFoundation)]
    private static partial nint CFStringGetMaximumSizeForEncoding(nint length, uint encoding);

    [LibraryImport(CoreFoundation)]
    private static partial nint CFDataCreate(nint allocator, nint bytes, nint length);

    [LibraryImport(CoreFoundation)]
    private static partial nint CFDataGetLength(nint data);

    [LibraryImport(CoreFoundation)]
    private static partial nint CFDataGetBytePtr(nint data);

    [LibraryImport(CoreFoundation)]
    private static partial nint CFDictionaryCreate(nint allocator, nint keys, nint values, nint count,
        nint keyCallbacks, nint valueCallbacks);

    [LibraryImport(CoreFoundation)]
    private static partial void CFRelease(nint item);

    [LibraryImport(Security)]
    private static partial int SecItemCopyMatching(nint query, out nint result);

    [LibraryImport(CoreFoundation, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint CFStringCreateWithCString(nint allocator, string text, uint encoding);

    [LibraryImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool CFStringGetCString(nint text, nint buffer, nint size, uint encoding);

    private sealed class Symbols
    {
        public Symbols()
        {
            var security = NativeLibrary.Load(Security);
            var core = NativeLibrary.Load(CoreFoundation);

            Class = Constant(security, "kSecClass");
            ClassGenericPassword = Constant(security, "kSecClassGenericPassword");
            Service = Constant(security, "kSecAttrService");
            Account = Constant(security, "kSecAttrAccount");
            Label = Constant(security, "kSecAttrLabel");
            ValueData = Constant(security, "kSecValueData");
            ReturnData = Constant(security, "kSecReturnData");
            MatchLimit = Constant(security, "kSecMatchLimit");
            MatchLimitOne = Constant(security, "kSecMatchLimitOne");
            True = Constant(core, "kCFBooleanTrue");

            // The callback tables are structures used by address, so their export address is taken
            // as is rather than read through.
            KeyCallbacks = NativeLibrary.GetExport(core, "kCFTypeDictionaryKeyCallBacks");
            ValueCallbacks = NativeLibrary.GetExport(core, "kCFTypeDictionaryValueCallBacks");
        }

        /// <remarks>
        /// The exports hold a pointer to a string, not the string, so reading
        /// the export itself would hand back the address.
        /// </remarks>
        private static nint Constant(nint library, string name)
            => Marshal.ReadIntPtr(NativeLibrary.GetExport(library, name));

        public nint Class { get; }
        public nint ClassGenericPassword { get; }
        public nint Service { get; }
        public nint Account { get; }
        public nint Label { get; }
        public nint ValueData { get; }
        public nint ReturnData { get; }
        public nint MatchLimit { get; }
        public nint MatchLimitOne { get; }
        public nint True { get; }
        public nint KeyCallbacks { get; }
        public nint ValueCallbacks { get; }
    }

    private sealed partial class CFDictionaryBuilder : IDisposable
    {
        private readonly Symbols _symbols;
        private nint _dictionary;
        private readonly List<nint> _keys = new();
        private readonly List<nint> _values = new();
        private readonly List<nint> _owned = new();

        public CFDictionaryBuilder(Symbols symbols)
        {
            _symbols = symbols;
        }

        public CFDictionaryBuilder Add(nint key, nint value)
        {
            _keys.Add(key);
            _values.Add(value);
            return this;
        }

        public CFDictionaryBuilder Add(nint key, string value)
        {
            // Each string value is copied into a new CFString whose address is kept in the owned
            // list.
            var text = CFStringCreateWithCString(0, value, Utf8Encoding);
            _owned.Add(text);
            return Add(key, text);
        }

        public unsafe CFDictionaryBuilder Add(nint key, byte[] value)
        {
            nint data;
            // The array is pinned only for the copy into the new CFData, which then holds its own
            // bytes.
            fixed (byte* bytes = value)
                data = CFDataCreate(0, (nint)bytes, value.Length);
            _owned.Add(data);
            return Add(key, data);
        }

        /// <summary>
        /// Made once from what was added; the dictionary keeps its own references to the keys
        /// and values, and is released with the rest on Dispose.
        /// </summary>
        public unsafe nint Build()
        {
            if (_dictionary != 0) return _dictionary;
            var keys = _keys.ToArray();
            var values = _values.ToArray();
            fixed (nint* keyList = keys)
            fixed (nint* valueList = values)
                _dictionary = CFDictionaryCreate(0, (nint)keyList, (nint)valueList, keys.Length,
                    _symbols.KeyCallbacks, _symbols.ValueCallbacks);
            _owned.Add(_dictionary);
            return _dictionary;
        }

        public void Dispose()
        {
            // A zero entry is a failed create and is skipped, since CFRelease must not receive it.
            foreach (var item in _owned.Where(item => item != 0)) CFRelease(item);
            _owned.Clear();
        }
    }
}
