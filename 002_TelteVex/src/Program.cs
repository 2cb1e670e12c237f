/*
 * Entry point and shared helpers for the desktop host. Static fields are set once when Program is
 * first used: exe folder, log path, version, background flag and device serial. Main rotates the
 * log and enforces a single instance with a named mutex. A second launch signals a named
 * auto-reset event to bring the first forward. Main then installs exception handlers and runs a
 * WPF Application whose Startup calls Shell.Start and whose Exit calls Stack.Shutdown. Run and
 * Spawn start child processes with no shell or window; Fatal and Warn marshal message boxes to the
 * UI dispatcher.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace TelteVex;

/// <summary>Kasa bilgisayarında çalışan yardımcı uygulamanın girişi: günlük, tek örnek denetimi, aygıt numarası ve süreç çalıştırma.</summary>
public static class Program
{
    /// <summary>
    /// Trailing separators are removed so the logged exe_dir ends without a slash.
    /// </summary>
    public static readonly string ExeDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
    public static readonly string LogPath = Path.Combine(ExeDir, "error.log");
    /// <summary>
    /// Text from the first '+' onward, usually build metadata, is cut off; "0.0.0" is used when the
    /// attribute is absent.
    /// </summary>
    public static readonly string Version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";
    private static readonly object LogLock = new();
    /// <summary>
    /// Skip(1) drops the executable path; the flag may appear anywhere among the arguments, in any
    /// letter case.
    /// </summary>
    public static readonly bool Background = Environment.GetCommandLineArgs().Skip(1).Any(a => a.Equals("--arkaplan", StringComparison.OrdinalIgnoreCase));

    /// <summary>Makinenin aygıt numarası: Windows MachineGuid'in SHA-256'sı; o yoksa yerel uygulama verisinde saklanan rastgele kimlik, o da yazılamazsa makine adı.</summary>
    public static readonly string DeviceSerial = MakeSerial();

    /// <summary>
    /// The 64-bit registry view is opened explicitly so a 32-bit process reads the same
    /// MachineGuid; any failure leaves id empty and falls through to the file.
    /// </summary>
    private static string MakeSerial()
    {
        var id = "";
        try { using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)!.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"); id = k?.GetValue("MachineGuid") as string ?? ""; } catch { }
        if (string.IsNullOrEmpty(id))
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelteVex", "cihaz-seri.txt");
            try
            {
                // An existing but blank file is treated like a missing one and overwritten with a
                // new GUID, so the id stays stable across later runs.
                if (File.Exists(path)) id = File.ReadAllText(path).Trim();
                if (id == "")
                {
                    id = Guid.NewGuid().ToString();
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, id);
                }
            }
            catch { id = Environment.MachineName; }
        }
        // The fixed prefix is hashed with the id, so the raw id never appears. The first 8 bytes
        // give 16 uppercase hex characters, making a 19-character serial with "TP-".
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("prirodex-kasa|" + id));
        return "TP-" + Convert.ToHexString(hash, 0, 8);
    }

    public static void Log(string msg)
    {
        // The lock keeps lines from concurrent threads from interleaving; any IO error is
        // swallowed, so logging never throws to its caller.
        try { lock (LogLock) File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\r\n"); } catch { }
    }

    [STAThread]
    public static int Main()
    {
        // Günlük 5 MB'ı aşarsa eski kopyaya devret
        try { var fi = new FileInfo(LogPath); if (fi.Exists && fi.Length > 5 * 1024 * 1024) File.Move(LogPath, LogPath + ".1", true); } catch { }
        // Tek örnek; ikinci açılış çalışan örneği öne getirir
        using var mutex = new Mutex(true, @"Local\TelteVex.Tek", out var ilk);
        // Both instances open the same named event, so it exists before the ilk check decides
        // whether to signal or listen.
        using var goster = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\TelteVex.Goster");
        if (!ilk)
        {
            // Windows açılışındaki ikinci örnek sessizce kapanır
            if (Background) return 0;
            Log("İkinci örnek açılmak istendi — çalışan kasa öne getiriliyor, bu örnek kapanıyor");
            goster.Set();   // çalışan örneği öne getir
            return 0;
        }
        var dinle = new Thread(() =>
        {
            // Each Set wakes one wait because the event is auto-reset. The call is posted to the
            // UI thread because it touches windows; a signal arriving before the Application
            // exists finds Current null and is dropped.
            while (goster.WaitOne())
                Application.Current?.Dispatcher.BeginInvoke(Shell.BringToFront);
        }) { IsBackground = true, Name = "goster-sinyali" };
        dinle.Start();
        Log($"PriroDex Kasa {Version} başlıyor{(Background ? " (arka planda, Windows açılışı)" : "")}. exe_dir={ExeDir}");
        // Closing windows doesn't end the process; only an explicit Shutdown does, as in Fatal.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += (_, e) => { Log("YAKALANMAYAN HATA: " + e.Exception); e.Handled = true; };   // tek bir hata uygulamayı düşürmesin
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("ÇÖKME (arka plan): " + e.ExceptionObject);
        // SetObserved keeps an unobserved task failure from escalating after it is logged.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => { Log("GÖZDEN KAÇAN GÖREV HATASI: " + e.Exception); e.SetObserved(); };
        app.Exit += (_, e) => { Log($"uygulama kapanıyor (kod {e.ApplicationExitCode})"); Stack.Shutdown(); };
        app.Startup += (_, _) => Shell.Start(app);
        return app.Run();
    }

    /// <summary>Süreci çalıştırır ve en çok timeoutMs kadar bitmesini bekler; çıkış kodunu ve (capture ise) çıktıyı döner.</summary>
    public static (int code, string stdout) Run(string exe, IEnumerable<string> args, string tag, string? cwd = null, IDictionary<string, string>? env = null, int timeoutMs = 120000, bool capture = true)
    {
        // The working directory defaults to the executable's folder unless cwd is given.
        var si = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = capture, RedirectStandardError = capture,
            StandardOutputEncoding = capture ? Encoding.UTF8 : null, StandardErrorEncoding = capture ? Encoding.UTF8 : null,
            WorkingDirectory = cwd ?? (Path.GetDirectoryName(exe) ?? ExeDir),
        };
        // ArgumentList quotes each argument separately, so values with spaces need no manual
        // quoting.
        foreach (var a in args) si.ArgumentList.Add(a);
        // Entries add to or override the inherited environment.
        if (env is not null) foreach (var kv in env) si.Environment[kv.Key] = kv.Value;
        try
        {
            using var p = Process.Start(si)!;
            // Without capture, a timeout kills only the main process; the captured path below
            // kills the whole tree.
            if (!capture)
            {
                // Çıktı yönlendirilmediyse yalnız bitiş beklenir
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } Log($"{tag}: {timeoutMs / 1000} sn'de bitmedi, durduruldu"); return (-1, ""); }
                return (p.ExitCode, "");
            }
            // Okumalar beklemeden önce başlatılır; boru dolup süreç askıda kalmasın
            var stderr = p.StandardError.ReadToEndAsync();
            var stdout = p.StandardOutput.ReadToEndAsync();
            // A timeout returns (-1, ""), the same result as a failed launch.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } Log($"{tag}: {timeoutMs / 1000} sn'de bitmedi, durduruldu"); return (-1, ""); }
            // After exit, Result waits for each read to reach end of stream; stderr is logged only
            // when non-empty.
            var err = stderr.Result.Trim(); if (err.Length > 0) Log(tag + ".err] " + err);
            return (p.ExitCode, stdout.Result.Trim());
        }
        catch (Exception e) { Log(tag + " çalıştırılamadı: " + e.Message); return (-1, ""); }
    }

    /// <summary>Ölümcül hata: günlüğe yazar, mesajı gösterir ve uygulamayı kapatır.</summary>
    public static void Fatal(string msg)
    {
        // Newlines are flattened so each log entry stays on one line. Invoke blocks the caller
        // until the box is dismissed, and then the app shuts down with code 1.
        Log("HATA: " + msg.Replace("\n", " "));
        Application.Current.Dispatcher.Invoke(() => { Shell.EndSplash(); MessageBox.Show(msg + "\n\nTanı günlüğü: " + LogPath, "PriroDex Kasa", MessageBoxButton.OK, MessageBoxImage.Error); Application.Current.Shutdown(1); });
    }

    /// <summary>Uyarıyı günlüğe yazar ve kullanıcıya gösterir; beklemeden döner.</summary>
    public static void Warn(string msg)
    {
        Log("UYARI: " + msg.Replace("\n", " "));
        // BeginInvoke queues the box and returns at once, so the caller doesn't wait for the user.
        Application.Current.Dispatcher.BeginInvoke(() => { MessageBox.Show(msg, "PriroDex Kasa", MessageBoxButton.OK, MessageBoxImage.Warning); });
    }

    /// <summary>Süreci arka planda başlatır; çıktı ve hata satırları akışlı olarak günlüğe aktarılır.</summary>
    public static Process? Spawn(string exe, IEnumerable<string> args, string tag, string? cwd = null, IDictionary<string, string>? env = null)
    {
        var si = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = cwd ?? (Path.GetDirectoryName(exe) ?? ExeDir),
        };
        foreach (var a in args) si.ArgumentList.Add(a);
        if (env is not null) foreach (var kv in env) si.Environment[kv.Key] = kv.Value;
        try
        {
            // On success the caller owns the returned Process; it is not disposed here.
            var p = Process.Start(si);
            if (p is null) return null;
            // Null Data marks end of stream and is skipped; each line is logged with the tag
            // prefix.
            p.OutputDataReceived += (_, d) => { if (d.Data is not null) Log(tag + "] " + d.Data); };
            p.ErrorDataReceived += (_, d) => { if (d.Data is not null) Log(tag + ".err] " + d.Data); };
            // Asynchronous line reading starts only after the handlers are attached, so no early
            // output lines are lost.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }
        catch (Exception e) { Log(tag + " başlatılamadı: " + e.Message); return null; }
    }
}
