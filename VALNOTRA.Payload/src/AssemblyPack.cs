/*
 * Installs, when the module loads, a Resolving handler on the load context that owns this
 * assembly, so that failed loads of assemblies whose simple name starts with "YS." are served from
 * manifest resources embedded here. The handler first looks for an encrypted "YSENC.<name>.dll"
 * resource, decrypts it through PayloadCrypto and loads the bytes. Failing that, it loads a plain
 * "YSPACK.<name>.dll" resource. Loaded assemblies are cached by name under one lock, so each name
 * is loaded once. An environment variable or a flag file keeps the handler from being installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using VALNOTRA.Payload.Secure;

namespace VALNOTRA.Payload;

internal static class AssemblyPack
{
    /// <summary>
    /// Guards _cache and serializes the resource loads inside ResolveFromPack.
    /// </summary>
    private static readonly object _gate = new();
    /// <summary>
    /// Keys ignore case, so "YS.Nav" and "ys.nav" share one entry.
    /// </summary>
    private static readonly Dictionary<string, Assembly> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Packed assemblies load into the same context as this assembly, or into Default if none is
    /// found.
    /// </summary>
    private static readonly AssemblyLoadContext Owner =
        AssemblyLoadContext.GetLoadContext(typeof(AssemblyPack).Assembly)
        ?? AssemblyLoadContext.Default;

    /// <summary>
    /// モジュール読込時 (公開型へ触れる前) に解決経路を据える。
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        try
        {
            // If this check throws, the catch below runs and the handler is still installed.
            if (PackDisabled(Environment.GetEnvironmentVariable, OwnAssemblyDirectory(), AppContext.BaseDirectory))
                return; // パック解決を据えない: 通常の解決経路の YS.* を使う
        }
        catch
        {
            // 安全側: 分からなければ今まで通りパック解決を据える
        }
        // Resolving fires only after the context's normal probing fails, so YS.* files found on
        // disk win over the packed copies.
        Owner.Resolving += ResolveFromPack;
    }

    /// <summary>
    /// パック解決を据えない条件: YS_NO_PACK の非空設定、
    /// または payload 自身の隣か AppContext.BaseDirectory(exe隣)に disable-pack.flag があること。
    /// </summary>
    internal static bool PackDisabled(Func<string, string?> env, string? ownDir, string? baseDir)
    {
        bool FlagNextTo(string? dir) =>
            !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "disable-pack.flag"));

        // Any non-empty value disables, "0" included.
        return !string.IsNullOrEmpty(env("YS_NO_PACK")) || FlagNextTo(ownDir) || FlagNextTo(baseDir);
    }

    /// <summary>自アセンブリの配置ディレクトリ。判定できなければ null。</summary>
    private static string? OwnAssemblyDirectory()
    {
        try
        {
            var loc = typeof(AssemblyPack).Assembly.Location;
            // Location is empty for an assembly loaded from bytes; null then leaves only the
            // baseDir flag check.
            return string.IsNullOrEmpty(loc) ? null : Path.GetDirectoryName(loc);
        }
        catch
        {
            return null;
        }
    }

    private static Assembly? ResolveFromPack(AssemblyLoadContext _, AssemblyName name)
    {
        var simple = name?.Name;
        // Other names return null, so the runtime's normal failure or other handlers apply.
        if (string.IsNullOrEmpty(simple) || !simple.StartsWith("YS.", StringComparison.OrdinalIgnoreCase))
            return null;

        lock (_gate)
        {
            if (_cache.TryGetValue(simple, out var hit))
                return hit;

            var self = typeof(AssemblyPack).Assembly;

            // 1) ENC 経路 (`YSENC.<name>.dll`、暗号化された埋め込み)
            using (var enc = self.GetManifestResourceStream("YSENC." + simple + ".dll"))
            {
                if (enc != null)
                {
                    var data = new byte[enc.Length];
                    ReadExact(enc, data);
                    byte[] plain;
                    try { plain = PayloadCrypto.Decrypt(data); }
                    catch (Exception ex)
                    {
                        // Wraps any decryption failure with the assembly name and keeps the cause
                        // as the inner exception.
                        throw new InvalidOperationException(
                            "Failed to decrypt embedded assembly '" + simple + "': " + ex.Message, ex);
                    }
                    using var ms = new MemoryStream(plain, writable: false);
                    var decrypted = Owner.LoadFromStream(ms);
                    _cache[simple] = decrypted;
                    return decrypted;
                }
            }

            // 2) 平文 PACK 経路 (`YSPACK.<name>.dll`)。
            var pack = self.GetManifestResourceStream("YSPACK." + simple + ".dll");
            try
            {
                // With neither resource present, null lets the load fail as usual; the finally
                // still runs.
                if (pack == null)
                    return null;
                var loaded = Owner.LoadFromStream(pack);
                _cache[simple] = loaded;
                return loaded;
            }
            finally
            {
                pack?.Dispose();
            }
        }
    }

    /// <summary>
    /// Read may return fewer bytes than requested, so this loops until the buffer is full or the
    /// stream ends; an early end leaves the remaining bytes zero.
    /// </summary>
    private static void ReadExact(Stream s, byte[] buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int n = s.Read(buffer, total, buffer.Length - total);
            if (n <= 0)
                break;
            total += n;
        }
    }
}
