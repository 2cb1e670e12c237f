/*
 * Starts and stops the local stack behind the app. `Boot` finds the resource base folder and
 * checks the required files. It then gets the package key, clears leftover PHP processes and
 * starts the agent. Next it spawns PHP built-in servers (loopback workers plus a LAN one), starts
 * PostgreSQL and runs `init.sys`. Last, it puts `PhpPool` in front of the workers on `AppPort` and
 * starts the sync loop and `Discovery`. Every spawned child that must die with the app goes into
 * `Owned`; `Shutdown` kills those and then stops PostgreSQL. `OkcBridgeWatch` polls the database
 * each minute and keeps one bridge process matching the configured device.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TelteVex;

public static class Stack
{
    /// <summary>
    /// Fixed ports: PostgreSQL, the front port served by `PhpPool`, the all-interfaces PHP server
    /// and the agent. `AppUrl` repeats `AppPort` as a literal, so the two must be changed together.
    /// </summary>
    public const int PgPort = 5437;
    public const int AppPort = 8090;
    public const int LanPort = 8095;
    public const int AgentPort = 8631;
    public const string AppUrl = "http://127.0.0.1:8090";

    /// <summary>
    /// Stays empty until `Boot` sets it, so the path properties below are only meaningful
    /// afterwards; `Shutdown` uses the empty value to skip stopping PostgreSQL.
    /// </summary>
    private static string Base = "";   // resources yolu — Boot'ta hesaplanır
    private static string Php => Path.Combine(Base, "php", "php.exe");
    private static string PgBin => Path.Combine(Base, "pgsql", "bin");
    private static string PgData => Path.Combine(Base, "pgdata");
    private static string Root => Path.Combine(Base, "app");

    /// <summary>
    /// Processes killed as whole trees by `Shutdown`. It is locked on every access because the
    /// bridge watcher changes it from a thread-pool task.
    /// </summary>
    private static readonly List<Process> Owned = new();
    /// <summary>
    /// Max count 1, so several `SyncNow` calls before the loop wakes collapse into a single early
    /// run.
    /// </summary>
    private static readonly SemaphoreSlim SyncKick = new(0, 1);
    /// <summary>
    /// 0 or 1, only changed through `Interlocked`, so a sync run never overlaps another.
    /// </summary>
    private static int SyncRunning;
    private static Process? Bridge;

    /// <summary>
    /// True only if a loopback connect completes within 300 ms. Timeouts and connect errors both
    /// give false.
    /// </summary>
    public static bool PortOpen(int port)
    {
        try
        {
            using var c = new TcpClient();
            var t = c.ConnectAsync("127.0.0.1", port);
            if (t.Wait(300)) return c.Connected;
            // On timeout the connect task is left running. This continuation observes its
            // exception so it does not surface later as an unobserved task fault.
            t.ContinueWith(x => x.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads the OS listener table for any of the ports on any address. If that API throws, it
    /// falls back to connect probes, which only see loopback.
    /// </summary>
    private static bool Listening(params int[] ports)
    {
        try { return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(ep => ports.Contains(ep.Port)); }
        catch { return ports.Any(PortOpen); }
    }

    /// <summary>
    /// Starts at 8101, with one worker per CPU clamped to 2..4. For example, 8 cores give 8101–8104
    /// and 1 core gives 8101–8102.
    /// </summary>
    private static int[] WorkerPorts() =>
        Enumerable.Range(8101, Math.Clamp(Environment.ProcessorCount, 2, 4)).ToArray();

    /// <summary>
    /// Probes every ~400 ms (plus up to 300 ms per probe) until the deadline and returns false on
    /// timeout.
    /// </summary>
    private static bool WaitPort(int port, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (PortOpen(port)) return true;
            Thread.Sleep(400);
        }
        return false;
    }

    public static bool Boot()
    {
        // Prefers the `resources` subfolder, then the exe folder, whichever holds `php\php.exe`.
        // If neither does, it keeps `resources` so the check below reports that path.
        Base = new[] { Path.Combine(Program.ExeDir, "resources"), Program.ExeDir }
            .FirstOrDefault(c => File.Exists(Path.Combine(c, "php", "php.exe")))
            ?? Path.Combine(Program.ExeDir, "resources");
        Program.Log("taban: " + Base);
        if (!File.Exists(Path.Combine(Root, "sys", "srv.sys")) || !File.Exists(Php) || !File.Exists(Path.Combine(PgBin, "pg_ctl.exe")))
        {
            Program.Fatal("Uygulama dosyaları eksik:\n" + Base + "\n\nKurulum bozulmuş olabilir. PriroDex Kasa'yı yeniden kurun.");
            return false;
        }
        string tpkKey;
        // The key is read before any process starts, so a key failure aborts without leaving
        // children behind.
        try { tpkKey = TpkKey(); }
        catch (Exception ex)
        {
            Program.Fatal(ex.Message);
            return false;
        }

        var workerPorts = WorkerPorts();
        // Any worker, app or LAN port already listening is taken as a previous run's leftovers.
        // `KillLeftovers` only touches PHP under `Base`, so a foreign listener survives and is
        // handled by `FreeAppPort`.
        if (Listening(workerPorts.Concat(new[] { AppPort, LanPort }).ToArray()))
            KillLeftovers();
        StartAgent();
        if (!FreeAppPort()) return false;

        // One environment shared by the workers, the LAN server, `init.sys` and `sync.sys`. It
        // carries the decrypted key and the database location.
        var env = new Dictionary<string, string>
        {
            ["PRIRODEX_TPK_KEY"] = tpkKey,
            ["PHPRC"] = Path.Combine(Base, "php"),
            ["PRIRODEX_DB_HOST"] = "127.0.0.1",
            ["PRIRODEX_DB_PORT"] = PgPort.ToString(),
            ["PRIRODEX_PG_BIN"] = PgBin,
            ["PGCLIENTENCODING"] = "UTF8",
        };
        var phpDir = Path.Combine(Base, "php");
        var srv = Path.Combine(Root, "sys", "srv.sys");
        var workers = new List<int>();
        foreach (var wp in workerPorts)
        {
            // Each worker is PHP's built-in server on loopback, with `Root` as document root and
            // `srv.sys` as router. `CaArgs` comes first so its `-d` options precede `-S`.
            var w = Program.Spawn(Php, CaArgs().Concat(new[] { "-S", $"127.0.0.1:{wp}", "-t", Root, srv }), $"php-{wp}", phpDir, env);
            // Only ports whose process spawned are kept, so `workers` may be a subset of
            // `workerPorts`; `PhpPool` gets only these.
            if (w != null) { lock (Owned) Owned.Add(w); workers.Add(wp); }
        }
        if (workers.Count == 0) { Program.Fatal("PHP başlatılamadı."); return false; }
        // The all-interfaces server is optional: if it fails to spawn, startup still continues.
        var lan = Program.Spawn(Php, CaArgs().Concat(new[] { "-S", $"0.0.0.0:{LanPort}", "-t", Root, srv }), "php-lan", phpDir, env);
        if (lan != null) { lock (Owned) Owned.Add(lan); Program.Log($"şube sunucusu açıldı (0.0.0.0:{LanPort})"); }

        // PostgreSQL starts after the PHP servers are spawned but before `init.sys`, which needs
        // the database.
        if (!StartPostgres()) return false;

        // Bayrak dosyası ürün sürümünü tutar: aynı sürümde init arka planda koşar.
        var sentinel = Path.Combine(Base, "pgdata", "prirodex-init.txt");
        var initArgs = CaArgs().Append(Path.Combine(Root, "sys", "init.sys")).ToArray();
        bool initDone;
        // The sentinel counts only if its trimmed text equals `Program.Version`. A read error
        // counts as not done, forcing a blocking init.
        try { initDone = File.Exists(sentinel) && File.ReadAllText(sentinel).Trim() == Program.Version; }
        catch { initDone = false; }
        if (initDone)
        {
            Program.Log("veritabanı bu sürümde hazır — hazırlık 45 sn sonra arka planda");
            // Same version: init is deferred 45 s and only logged. The sentinel is not rewritten,
            // and a failure here does not block later boots.
            _ = Task.Run(async () =>
            {
                await Task.Delay(45000); // açılışı bekletmemeli
                var (c, _) = Program.Run(Php, initArgs, "init", phpDir, env, 300000, true);
                Program.Log($"init.sys (arka plan) bitti: {c}");
            });
        }
        else
        {
            // Blocks startup for up to 300 s. The sentinel is written only on exit code 0, so a
            // failed init runs in the foreground again next boot.
            var (initCode, _) = Program.Run(Php, initArgs, "init", phpDir, env, 300000, true);
            Program.Log($"init.sys bitti: {initCode}");
            if (initCode == 0) { try { File.WriteAllText(sentinel, Program.Version); } catch { } }
            else Program.Warn("Yerel veritabanı tam hazırlanamadı. Kasa açılacak ancak bazı işlemler hata verebilir.\n\nTanı günlüğü: " + Program.LogPath + "\n\nBu dosyayı destekle paylaşın.");
        }

        // Only the first worker is awaited before handing the whole list to `PhpPool`.
        if (!WaitPort(workers[0], 60)) { Program.Fatal($"Yerel sunucu başlatılamadı (127.0.0.1:{workers[0]})."); return false; }
        if (!PhpPool.Start(AppPort, workers.ToArray())) { Program.Fatal($"Yerel sunucu başlatılamadı (127.0.0.1:{AppPort})."); return false; }
        if (!WaitPort(AppPort, 60)) { Program.Fatal($"Yerel sunucu başlatılamadı (127.0.0.1:{AppPort})."); return false; }
        Program.Log($"{AppPort} hazır");
        // Sync starts only once the front port answers.
        StartSyncLoop(phpDir, env);

        Discovery.Start();

        return true;
    }

    /// <summary>
    /// Arka plan senkronu: 20 sn sonra başlar, ardından 60 sn'de bir ya da SyncNow ile
    /// erken koşar. SyncRunning aynı anda iki senkronun koşmasını önler.
    /// </summary>
    private static void StartSyncLoop(string phpDir, Dictionary<string, string> env)
    {
        var syncSys = Path.Combine(Root, "sys", "sync.sys");
        if (!File.Exists(syncSys)) { Program.Log("sync.sys yok: arka plan senkronu kapalı (eski paket)"); return; }
        var args = CaArgs().Append(syncSys).ToArray();
        Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(20));
            // Holds the previous "code output" text so an unchanged result is logged once. For
            // example, repeated identical results each minute produce one log line.
            var last = "";
            while (true)
            {
                // `Exchange` returns the previous value. A 1 means a run is already active, so
                // this round is skipped.
                if (Interlocked.Exchange(ref SyncRunning, 1) == 0)
                {
                    try
                    {
                        var (c, o) = Program.Run(Php, args, "senkron", phpDir, env, 240000, true);
                        var line = $"{c} {o}";
                        if (line != last) { Program.Log($"arka plan senkronu: {o} (kod {c})"); last = line; }
                    }
                    catch (Exception e) { Program.Log("arka plan senkronu çalışmadı: " + e.Message); }
                    finally { Interlocked.Exchange(ref SyncRunning, 0); }
                }
                // Wakes after 60 s or as soon as `SyncNow` releases; both paths loop back to a
                // run.
                await SyncKick.WaitAsync(TimeSpan.FromSeconds(60));
            }
        });
        Program.Log("arka plan senkronu başladı (dakikada bir)");
    }

    /// <summary>Arka plan senkronunu hemen uyandırır.</summary>
    public static void SyncNow() { try { SyncKick.Release(); } catch (SemaphoreFullException) { } }

    /// <summary>
    /// CA belge yolu: php\cacert.pem varsa curl ve openssl için PHP'ye verilir.
    /// </summary>
    private static IEnumerable<string> CaArgs()
    {
        // Checked on every call, so a missing file is logged each time and PHP then runs without
        // these options.
        var ca = Path.Combine(Base, "php", "cacert.pem");
        if (!File.Exists(ca)) { Program.Log("UYARI: php\\cacert.pem yok — lisans/senkron HTTPS çağrıları düşer"); return Array.Empty<string>(); }
        return new[] { "-d", "curl.cainfo=" + ca, "-d", "openssl.cafile=" + ca };
    }

    /// <summary>
    /// TPack anahtarı: key.bin varsa cihaz anahtarına dönüştürülür; aksi hâlde
    /// key.dpapi DPAPI ile çözülür.
    /// </summary>
    private static string TpkKey()
    {
        // `key.bin` is tried first. If rekeying fails, the error is rethrown only when there is no
        // `key.dpapi` to fall back to.
        var sys = Path.Combine(Root, "sys");
        var keyBin = Path.Combine(sys, "key.bin");
        var keyDpapi = Path.Combine(sys, "key.dpapi");

        if (File.Exists(keyBin))
        {
            try { return Rekey(keyBin, keyDpapi); }
            catch (Exception e)
            {
                Program.Log("rekey başarısız: " + e.Message);
                if (!File.Exists(keyDpapi)) throw;
            }
        }
        if (File.Exists(keyDpapi))
        {
            try
            {
                var raw = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(keyDpapi), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                Program.Log("TPack anahtarı DPAPI'den çözüldü");
                // `Convert.ToHexString` yields uppercase hex of the decrypted bytes.
                return Convert.ToHexString(raw);
            }
            catch
            {
                Program.Log("key.dpapi çözülemedi (farklı kullanıcı/bilgisayar kopyası?)");
            }
        }
        // Reached when neither file yields a key.
        throw new InvalidOperationException("Paket anahtarı okunamadı.\n\nBu kopya başka bir bilgisayara veya kullanıcıya taşınmış olabilir (anahtar cihaza bağlıdır). PriroDex Kasa'yı yeniden kurun.");
    }

    /// <summary>
    /// key.bin → key.dpapi dönüşümü: data.tpk cihaza özel anahtarla bir kez
    /// yeniden şifrelenir, key.bin silinir. Yeni anahtar 64 hex olarak doğrulanır.
    /// </summary>
    private static string Rekey(string keyBin, string keyDpapi)
    {
        // The old key must be exactly 32 bytes. It goes to `rekey.sys` as lowercase hex in a
        // minimal environment, and the script's output must be 64 hex characters (32 bytes).
        var raw = File.ReadAllBytes(keyBin);
        if (raw.Length != 32) throw new InvalidOperationException("key.bin bozuk (32 bayt değil)");
        Program.Log("İlk açılış: data.tpk cihaz anahtarıyla yeniden şifreleniyor");
        var (code, key) = Program.Run(Php, CaArgs().Append(Path.Combine(Root, "sys", "rekey.sys")), "rekey",
            Path.Combine(Base, "php"),
            new Dictionary<string, string> { ["PRIRODEX_TPK_OLD"] = Convert.ToHexString(raw).ToLowerInvariant(), ["PHPRC"] = Path.Combine(Base, "php") },
            120000, true);
        if (code != 0 || key.Length != 64 || !key.All(Uri.IsHexDigit))
            throw new InvalidOperationException("Paket yeniden şifrelenemedi (rekey). Tanı günlüğüne bakın.");
        // DPAPI with `CurrentUser` scope ties `key.dpapi` to this Windows user. It is written
        // before `key.bin` is deleted, so a failed write leaves the old key in place.
        File.WriteAllBytes(keyDpapi, System.Security.Cryptography.ProtectedData.Protect(Convert.FromHexString(key), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        File.Delete(keyBin);
        Program.Log("Cihaz anahtarı üretildi (DPAPI), key.bin silindi");
        return key;
    }

    /// <summary>
    /// Bu kurulumdan artakalan php süreçlerini kapatır.
    /// </summary>
    private static void KillLeftovers()
    {
        try
        {
            // Uses a WMI query by process name. Matches are filtered by `ExecutablePath` prefix
            // `Base`, so other PHP installs and processes with unreadable paths are left alone.
            using var s = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE Name='php.exe' OR Name='php-cgi.exe'");
            foreach (ManagementObject o in s.Get())
            {
                var exe = o["ExecutablePath"] as string;
                if (exe != null && exe.StartsWith(Base, StringComparison.OrdinalIgnoreCase))
                {
                    int pid = Convert.ToInt32(o["ProcessId"]);
                    // `Kill(true)` ends the whole tree. Per-process failures are ignored so the
                    // scan continues.
                    try { Process.GetProcessById(pid).Kill(true); Program.Log($"eski süreç kapatıldı: {pid} {exe}"); } catch { }
                }
            }
        }
        catch (Exception e) { Program.Log("eski süreç taraması yapılamadı: " + e.Message); }
    }

    /// <summary>
    /// 8090 şu an bir şeyce dinleniyorsa önce portun boşalması beklenir,
    /// boşalmazsa dinleyen süreç kapatılır.
    /// </summary>
    private static bool FreeAppPort()
    {
        // Waits up to 10×300 ms for the port to close by itself. Then PowerShell stops every
        // process listening on local port 8090, a literal in the script rather than `AppPort`.
        // Then it waits up to 12×500 ms more.
        if (!Listening(AppPort)) return true;
        for (var i = 0; i < 10 && PortOpen(AppPort); i++) Thread.Sleep(300);
        if (!PortOpen(AppPort)) return true;

        Program.Run("powershell",
            new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-Command",
                "Get-NetTCPConnection -LocalPort 8090 -State Listen | Select-Object -ExpandProperty OwningProcess -Unique | " +
                "ForEach-Object { $p = Get-Process -Id $_ -ErrorAction SilentlyContinue; Write-Output ('KAPAT ' + $_ + ' ' + $(if ($p) { $p.Path } else { '?' })); Stop-Process -Id $_ -Force -ErrorAction SilentlyContinue }" },
            "port8090", null, null, 120000, true);
        for (var i = 0; i < 12 && PortOpen(AppPort); i++) Thread.Sleep(500);
        if (!PortOpen(AppPort)) return true;

        Program.Fatal("8090 portu başka bir uygulama tarafından kullanılıyor, PriroDex başlatılamadı.\n\nGörev Yöneticisi'nden 8090'ı kullanan uygulamayı kapatıp tekrar deneyin.");
        return false;
    }

    /// <summary>
    /// Skipped when its files are missing or the agent port is already listened on. The spawned
    /// agent is not added to `Owned`, so `Shutdown` leaves it running.
    /// </summary>
    private static void StartAgent()
    {
        var dir = Path.Combine(Base, "agent");
        var node = Path.Combine(dir, "node.exe");
        var js = Path.Combine(dir, "prirodex-agent.js");
        if (!File.Exists(node) || !File.Exists(js)) { Program.Log("UYARI: agent eksik — başlatılmıyor"); return; }
        if (Listening(AgentPort)) { Program.Log($"PriroDex Agent zaten çalışıyor ({AgentPort})"); return; }
        if (Program.Spawn(node, new[] { js }, "agent", dir) != null) Program.Log("PriroDex Agent başlatıldı");
    }

    private static bool StartPostgres()
    {
        var ctl = Path.Combine(PgBin, "pg_ctl.exe");
        var log = Path.Combine(Program.ExeDir, "pg.log");

        // PG_VERSION yoksa veri asla silinmez: dolu klasör kenara alınır
        // (.yarim-<zaman>), temiz klasörde initdb koşar.
        if (!File.Exists(Path.Combine(PgData, "PG_VERSION")))
        {
            Program.Log("PostgreSQL veri klasörü kuruluyor (initdb)");
            if (Directory.Exists(PgData) && Directory.EnumerateFileSystemEntries(PgData).Any())
            {
                // The suffix is the local time to the second, so repeated moves get distinct
                // names.
                var kenara = PgData + ".yarim-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                Directory.Move(PgData, kenara);
                Program.Log("yarım veri klasörü kenara alındı: " + kenara);
            }
            // A fresh cluster with superuser `postgres`, trust authentication, UTF8 and no locale,
            // with a 120 s limit.
            var (code, _) = Program.Run(Path.Combine(PgBin, "initdb.exe"), new[] { "-D", PgData, "-U", "postgres", "-A", "trust", "-E", "UTF8", "--no-locale" }, "initdb", null, null, 120000, true);
            if (code != 0) { Program.Fatal("Yerel veritabanı ilk kurulumu başarısız oldu."); return false; }
        }

        // An existing server is reused only if the port is listened on and `pg_ctl status` accepts
        // this data folder. Otherwise a start is attempted.
        if (Listening(PgPort) && Program.Run(ctl, new[] { "status", "-D", PgData }, "pg_ctl status", null, null, 15000, true).Item1 == 0)
        {
            // Port dinleniyor ve veri klasörü pg_ctl tarafından doğrulandı.
            Program.Log("PostgreSQL zaten çalışıyor — kullanılıyor");
            return true;
        }

        Program.Log($"PostgreSQL başlatılıyor ({PgPort})");
        // `-w -t 90` makes `pg_ctl` wait up to 90 s inside the 120 s run limit, listening on
        // loopback only; `WaitPort` then allows 30 s more.
        var (sc, _) = Program.Run(ctl,
            new[] { "start", "-D", PgData, "-l", log, "-w", "-t", "90", "-o", $"-p {PgPort} -c listen_addresses=127.0.0.1" },
            "pg_ctl start", null, null, 120000, false);
        if (sc != 0 || !WaitPort(PgPort, 30))
        {
            Program.Fatal($"Yerel veritabanı başlatılamadı (127.0.0.1:{PgPort}).\n\nVeritabanı günlüğü: {log}");
            return false;
        }
        Program.Log("PostgreSQL hazır");
        return true;
    }

    private static string BridgeExe => Path.Combine(Base, "inpos-kopru", "InposGmp3Bridge.exe");

    /// <summary>Yazarkasa köprüsünü dakikada bir denetler.</summary>
    public static void OkcBridgeWatch()
    {
        // No bridge executable means no watcher. Each tick's exception is logged and the loop
        // continues every 60 s.
        if (!File.Exists(BridgeExe)) return;
        _ = Task.Run(async () =>
        {
            while (true) { try { OkcBridgeTick(); } catch (Exception e) { Program.Log("yazarkasa köprüsü denetimi: " + e.Message); } await Task.Delay(60000); }
        });
    }

    /// <summary>
    /// Picks one active device of the listed brands with a non-empty `sicil` and a `cfg` pointing
    /// at the bridge's local HTTP address. The device named by the `okc_sync_device` setting comes
    /// first, then `is_default`, then the lowest `id`.
    /// </summary>
    private const string BridgeSql = "SELECT upper(trim(d.sicil)) FROM okc_devices d WHERE d.active = 1 AND d.brand IN ('inpos','hugin') AND coalesce(trim(d.sicil),'') <> '' " +
        "AND d.cfg LIKE '%127.0.0.1:5959%' ORDER BY (d.id::text = coalesce((SELECT value_text FROM settings WHERE key_name = 'okc_sync_device'), '')) DESC, d.is_default DESC, d.id LIMIT 1";

    private static void OkcBridgeTick()
    {
        var (sc, so) = Program.Run(Path.Combine(PgBin, "psql.exe"),
            new[] { "-h", "127.0.0.1", "-p", PgPort.ToString(), "-U", "postgres", "-d", "prirodex_device", "-At", "-c", BridgeSql }, "psql yazarkasa", null, null, 15000, true);
        // Takes the first line of `psql -At` output, which is empty when no row matches. If `psql`
        // fails, the current value is kept so a running bridge is not restarted.
        var desired = sc == 0 ? (so.Split('\n').FirstOrDefault() ?? "").Trim() : BridgeSicil; // erişilemezse mevcut durumu koru
        bool running = Bridge != null && !Bridge.HasExited;
        // Nothing to do when the bridge runs with the wanted value. An exited bridge with the same
        // value falls through and is respawned.
        if (running && desired == BridgeSicil) return;
        if (running) { try { Bridge!.Kill(true); } catch { } Program.Log(desired == "" ? "yazarkasa köprüsü kapatıldı (kasaya kablolu cihaz atanmamış)" : $"yazarkasa köprüsü yeniden başlıyor (sicil {BridgeSicil} → {desired})"); }
        // The old handle leaves `Owned` and is disposed before being replaced, so `Shutdown` never
        // sees a stale process.
        if (Bridge != null) { lock (Owned) Owned.Remove(Bridge); Bridge.Dispose(); }
        Bridge = null;
        BridgeSicil = desired;
        if (desired == "") return;
        // The `--http_port` here is the same 5959 that the query requires in `cfg`.
        Bridge = Program.Spawn(BridgeExe, new[] { "--sicil", desired, "--ip", "0.0.0.0", "--port", "59000", "--http_port", "5959" }, "yazarkasa-köprü");
        if (Bridge != null) { lock (Owned) Owned.Add(Bridge); Program.Log("yazarkasa köprüsü açıldı (sicil " + desired + ", http://127.0.0.1:5959/receipt)"); }
    }

    /// <summary>
    /// Value the current bridge was started with; empty means no bridge.
    /// </summary>
    private static string BridgeSicil = "";

    /// <summary>
    /// Kills every owned tree, then stops PostgreSQL in fast mode with a 30 s wait. This also stops
    /// a server that `Boot` reused rather than started. It is skipped if `Boot` never set `Base` or
    /// `pg_ctl` is missing.
    /// </summary>
    public static void Shutdown()
    {
        lock (Owned)
        {
            foreach (var p in Owned)
                try { if (!p.HasExited) p.Kill(true); } catch { }
            Owned.Clear();
        }
        if (Base.Length == 0 || !File.Exists(Path.Combine(PgBin, "pg_ctl.exe"))) return;
        var (c, _) = Program.Run(Path.Combine(PgBin, "pg_ctl.exe"), new[] { "stop", "-D", PgData, "-m", "fast", "-w", "-t", "30" }, "pg_ctl stop", null, null, 40000, true);
        Program.Log($"PostgreSQL durduruldu ({c})");
    }
}
