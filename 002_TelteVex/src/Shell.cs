using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace TelteVex;

/// <summary>Kasa kabuğu: tepsi simgesi, açılış penceresi, yerel servisler ve WebView2'de yerel web uygulaması.</summary>
public static class Shell
{
    private static Window? Main;
    private static Window? Splash;

    /// <summary>
    /// True until the main window exists and while it is hidden in the tray.
    /// </summary>
    public static bool IsHidden => Main is null || !Main.IsVisible;

    public static void Start(Application app)
    {
        Tray.Create();
        if (!Program.Background)
        {
            Splash = new Window
            {
                Title = "PriroDex Kasa", Width = 360, Height = 120,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true,
                Content = new TextBlock { Text = "PriroDex Kasa hazırlanıyor…", FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            Splash.Show();
        }
        // Boot uzun sürer, UI thread'ini bekletmesin; başarısızlıkta Program.Fatal'ı kendisi çağırır
        Task.Run(() =>
        {
            if (!Stack.Boot()) return;
            Stack.OkcBridgeWatch();
            app.Dispatcher.BeginInvoke(ShowMain);
        });
    }

    private static void ShowMain()
    {
        var view = new WebView2 { Source = new Uri(Stack.AppUrl) };
        view.WebMessageReceived += (_, e) => OnMessage(view, e.WebMessageAsJson);
        Main = new Window { Title = "PriroDex Kasa", Width = 1280, Height = 800, WindowState = WindowState.Maximized, Content = view };
        // Kapatınca kasa tepside çalışmaya devam eder; tamamen kapatmak tepsi menüsünden
        Main.Closing += (_, e) => { e.Cancel = true; Main.Hide(); Tray.Hint(); };
        Updater.Start(view);
        EndSplash();
        if (!Program.Background) Main.Show();
        Program.Log("kasa penceresi hazır" + (Program.Background ? " (gizli)" : ""));
    }

    /// <summary>
    /// The page asks for the scale with {"id","scale","port","baud","command"}; the reply is
    /// {"id","result"} with the Scale method's JSON, or ok false and the error when it throws.
    /// </summary>
    private static void OnMessage(WebView2 view, string json)
    {
        if (JsonNode.Parse(json) is not JsonObject msg || msg["scale"] is null) return;
        var kind = msg["scale"]!.ToString();
        var port = msg["port"]?.ToString() ?? "";
        var command = msg["command"]?.ToString() ?? "";
        int.TryParse(msg["baud"]?.ToString(), out var baud);
        var id = msg["id"]?.DeepClone();
        // Terazi okumaları saniyeler sürebilir; UI thread'i beklemesin
        Task.Run(() =>
        {
            string result;
            try
            {
                result = kind switch
                {
                    "ports" => Scale.ComList(),
                    "probe" => Scale.Probe(port, baud, command),
                    "open" => Scale.Open(port, baud, command),
                    "read" => Scale.Read(),
                    "close" => Scale.Close(),
                    _ => throw new InvalidOperationException("Bilinmeyen terazi isteği: " + kind),
                };
            }
            catch (Exception e) { result = JsonSerializer.Serialize(new { ok = false, error = e.Message }); }
            var reply = new JsonObject { ["id"] = id, ["result"] = JsonNode.Parse(result) }.ToJsonString();
            view.Dispatcher.BeginInvoke(() => view.CoreWebView2?.PostWebMessageAsJson(reply));
        });
    }

    public static void BringToFront()
    {
        if (Main is null) return;
        Main.Show();
        if (Main.WindowState == WindowState.Minimized) Main.WindowState = WindowState.Maximized;
        Main.Activate();
    }

    public static void EndSplash()
    {
        Splash?.Close();
        Splash = null;
    }

    /// <summary>
    /// The application's Exit handler stops the stack.
    /// </summary>
    public static void Quit()
    {
        Tray.Dispose();
        Application.Current.Shutdown();
    }
}
