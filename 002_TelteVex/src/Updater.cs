/*
 * Polls a JSON release feed every half hour and, when it lists a newer version, downloads the
 * installer, checks its ECDSA signature against a public key embedded in the assembly, then runs
 * it and quits the app. Before acting it waits until the web page reports no open cart. If the
 * shell is hidden it installs silently. Otherwise it shows a small dialog where the user starts
 * the download and install. The static Busy flag stops a second update from starting while one is
 * pending, and Start must run first because the cart check uses the stored WebView2.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace TelteVex;

public static class Updater
{
    /// <summary>
    /// Base address of the release feed; CheckOnce adds a timestamp query to it on every request.
    /// </summary>
    private const string Feed = "https://updates.example/prirodex-kasa/latest.json";
    /// <summary>
    /// Set by Start and used only by CartOpen, which needs a WebView2 whose CoreWebView2 is already
    /// initialized.
    /// </summary>
    private static WebView2 View = null!;
    /// <summary>
    /// True from the moment an update is found until it fails or is dismissed; while set, CheckOnce
    /// returns immediately.
    /// </summary>
    private static bool Busy;
    /// <summary>
    /// A single shared client with a ten-minute timeout, used both for the small feed request and
    /// for the installer download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static void Start(WebView2 view)
    {
        View = view;
        // The loop runs on its own and is never awaited, so Start returns at once.
        _ = Loop();
    }

    private static async Task Loop()
    {
        // The first check waits 20 seconds; later checks follow every 30 minutes.
        await Task.Delay(TimeSpan.FromSeconds(20));
        while (true)
        {
            // Any failure is logged and the loop keeps going, so an offline till just tries again
            // on the next pass.
            try { await CheckOnce(); }
            catch (Exception e) { Program.Log("Güncelleme denetimi yapılamadı (çevrimdışı olabilir): " + e.Message); }
            await Task.Delay(TimeSpan.FromMinutes(30));
        }
    }

    /// <summary>
    /// Compares parts numerically, so "1.2.10" is newer than "1.2.9". An unparsable or empty
    /// string, or equal versions, gives false.
    /// </summary>
    public static bool IsNewer(string remote, string local) =>
        Version.TryParse(remote, out var r) && Version.TryParse(local, out var l) && r > l;

    private static async Task CheckOnce()
    {
        if (Busy) return;
        // The ticks query makes each request URL unique, so cached copies of the feed are not
        // reused.
        var resp = await Http.GetStringAsync(Feed + "?t=" + DateTime.UtcNow.Ticks);
        var json = JsonNode.Parse(resp)!;
        var ver = json["version"]?.GetValue<string>() ?? "";
        if (!IsNewer(ver, Program.Version)) { Program.Log("Güncelleme yok (sürüm " + Program.Version + ")"); return; }
        // Prefers the "windows-x86" entry under "platforms" and falls back to the root object when
        // it is missing.
        var plat = json["platforms"]?["windows-x86"] ?? json;
        var url = plat["url"]?.GetValue<string>() ?? "";
        var sig = plat["signature"]?.GetValue<string>() ?? "";
        // Only an https URL with a non-empty signature goes ahead; anything else is logged and
        // skipped until the next pass.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || sig.Length == 0)
        { Program.Log("Güncelleme " + ver + " kaydında url/imza eksik — atlandı"); return; }

        Program.Log($"Güncelleme bulundu: {ver} (mevcut {Program.Version})");
        // Checks again once a minute while a sale is in progress; the install never interrupts an
        // open cart.
        while (await CartOpen())
            await Task.Delay(TimeSpan.FromMinutes(1));

        // Kasa gizliyken sormaya kimse yok → uyarıyı bekletmek, uyarıyı asla görünmez kılar.
        // O hâlde kullanıcıya hiçbir şey sormadan, sessizce kendi iner ve kurar; kasa
        // pencere açan değil /ARKAPLAN=1 ile başlar, yani görünür hiçbir şey olmaz.
        Busy = true;
        // Shell state is read on the UI thread through the dispatcher because CheckOnce may be
        // running elsewhere.
        var hidden = await Application.Current.Dispatcher.InvokeAsync(() => Shell.IsHidden);
        if (hidden)
        {
            try
            {
                // No progress is shown in the background, so the callback ignores its value.
                var file = await Download(url, _ => { });
                if (!Verify(file, sig)) throw new InvalidOperationException("imza doğrulanamadı");
                // The cashier may have opened the till or started a sale while it downloaded: then
                // it waits for the next pass, which asks.
                if (!await Application.Current.Dispatcher.InvokeAsync(() => Shell.IsHidden) || await CartOpen())
                    throw new InvalidOperationException("kasa kullanılıyor, kurulum ertelendi");
                Program.Log("Güncelleme " + ver + " arka planda doğrulandı, kurulum başlatılıyor (kasa gizli açılacak)");
                await Application.Current.Dispatcher.InvokeAsync(() => Install(file, hidden: true));
            }
            catch (Exception e)
            {
                Program.Log("Arka plan güncellemesi yapılamadı: " + e.Message);
                // Clears the flag only on failure; on success Install quits the app.
                Busy = false;
            }
            return;
        }

        try
        {
            // The notes come from the root of the feed, not from the platform entry.
            await Application.Current.Dispatcher.InvokeAsync(() =>
                Prompt(ver, notes: json["notes"]?.GetValue<string>() ?? "", url, sig));
        }
        catch { Busy = false; throw; }
    }

    /// <summary>
    /// Asks the page whether it has an open cart. Any error, including a page without
    /// posHasOpenCart, counts as no cart.
    /// </summary>
    private static async Task<bool> CartOpen()
    {
        try
        {
            // The inner InvokeAsync yields a task of a task; Unwrap flattens it to the script's
            // JSON-encoded result string.
            var r = await Application.Current.Dispatcher.InvokeAsync(() =>
                View.CoreWebView2.ExecuteScriptAsync("(typeof posHasOpenCart==='function'&&posHasOpenCart())===true")).Task.Unwrap();
            // The script forces a boolean, so the result is the text "true" or "false".
            return r == "true";
        }
        catch { return false; }
    }

    private static void Prompt(string ver, string notes, string url, string sig)
    {
        var info = new TextBlock
        {
            Text = "Yeni sürüm " + ver + " hazır." + (notes.Length > 0 ? "\n\n" + notes : "") +
                   "\n\nGüncelleme birkaç dakika sürer; kasa kapanıp kendiliğinden yeniden açılır. " +
                   "Verileriniz ve ayarlarınız korunur.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 18),
        };
        var bar = new ProgressBar { Height = 10, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 14) };
        var btn = new Button
        {
            Content = "Güncelle", FontSize = 16, FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(28, 10, 28, 10), HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)),
            BorderThickness = new Thickness(0),
        };
        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = "PriroDex Kasa güncellemesi", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(info);
        panel.Children.Add(bar);
        panel.Children.Add(btn);
        var w = new Window
        {
            Title = "PriroDex Kasa", Width = 480, SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true,
            ShowInTaskbar = false,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
            BorderThickness = new Thickness(1),
            Content = panel,
        };
        // Declared before it is assigned so the handler can remove itself from the button when it
        // fails.
        RoutedEventHandler onUpdate = null!;
        onUpdate = async (_, _) =>
        {
            btn.IsEnabled = false; bar.Visibility = Visibility.Visible; info.Text = "Güncelleme indiriliyor…";
            try
            {
                // Progress is set through the window's dispatcher because the ProgressBar belongs
                // to the UI thread.
                var file = await Download(url, p => w.Dispatcher.Invoke(() => bar.Value = p));
                if (!Verify(file, sig)) throw new InvalidOperationException("Güncelleme dosyasının imzası doğrulanamadı; kurulmadı.");
                info.Text = "Kuruluyor, kasa yeniden açılacak…";
                bar.IsIndeterminate = true;
                Program.Log("Güncelleme " + ver + " doğrulandı, kurulum başlatılıyor");
                // Awaiting yields for 300 ms so the new text and the indeterminate bar can render
                // before Install quits the app.
                await Task.Delay(300);
                Install(file, false);
            }
            catch (Exception e)
            {
                Program.Log("Güncelleme hatası: " + e.Message);
                info.Text = "Güncelleme şu an yapılamadı: " + e.Message + "\n\nKasa çalışmaya devam ediyor; bir sonraki denetimde yeniden denenecek.";
                bar.Visibility = Visibility.Collapsed;
                btn.Content = "Tamam"; btn.IsEnabled = true;
                btn.Click -= onUpdate;
                // After a failure the button only closes the window and clears Busy, which lets
                // later checks prompt again.
                btn.Click += (_, _) => { w.Close(); Busy = false; };
            }
        };
        btn.Click += onUpdate;
        w.Show();
    }

    private static void Install(string file, bool hidden)
    {
        var psi = new ProcessStartInfo(file) { UseShellExecute = false };
        // Passes the current executable folder as the install directory.
        foreach (var a in new[] { "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/NOCANCEL", "/DIR=" + Program.ExeDir })
            psi.ArgumentList.Add(a);
        // This extra switch is added only on the hidden path.
        if (hidden) psi.ArgumentList.Add("/ARKAPLAN=1");
        Process.Start(psi);
        // Quits right after the installer process starts; Install does not wait for the installer
        // to finish.
        Shell.Quit();
    }

    private static async Task<string> Download(string url, Action<double> progress)
    {
        // Always writes to the same temp file, so each download overwrites the previous one.
        var dir = Path.Combine(Path.GetTempPath(), "TelteVex-guncelleme");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "TelteVex-setup.exe");
        // Reading only headers first lets the body be streamed in 80 KB chunks instead of held in
        // memory.
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? 0L;
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = File.Create(file);
        var buf = new byte[81920];
        long done = 0;
        int n;
        while ((n = await src.ReadAsync(buf)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n));
            done += n;
            // Reports a percentage only when Content-Length is known: 40 MB done of 80 MB gives
            // 50.
            if (total > 0) progress(done * 100.0 / total);
        }
        return file;
    }

    // Sahte/değiştirilmiş kurulum asla çalışmaz: imza bu sürümün içine gömülü açık
    // anahtarla doğrulanmadan indirme çalıştırılmaz.
    public static bool Verify(string file, string sigB64, string? pubPem = null)
    {
        // Callers may pass a PEM key; otherwise the "update.pub" manifest resource is used.
        pubPem ??= EmbeddedKey();
        if (pubPem is null) { Program.Log("Güncelleme açık anahtarı pakette yok — kurulum reddedildi"); return false; }
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pubPem);
            // The signature covers the whole file's bytes hashed with SHA-256. Bad PEM, bad base64
            // or an unreadable file ends in the catch and returns false.
            return ecdsa.VerifyData(File.ReadAllBytes(file), Convert.FromBase64String(sigB64), HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    private static string? EmbeddedKey()
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("update.pub");
        // Returns null when the resource is absent, and Verify then refuses the file.
        return s is null ? null : new StreamReader(s).ReadToEnd();
    }
}
