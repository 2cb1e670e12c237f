/*
 * Answers network discovery queries on UDP 8096. Start binds one shared socket and starts Loop in
 * the background. Loop replies to each exact query with a JSON object: machine name, the local
 * IPv4 address that reaches the asker, Stack.LanPort and the version. The static Udp field is both
 * the socket and the loop's run condition; disposing it ends Loop through ObjectDisposedException.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TelteVex;

/// <summary>Terminalin "ağdaki kasaları bul" yayını UDP 8096'da duyulur; PRIRODEX-KASA? sorusuna makine adı, ağ adresi, port ve sürümle cevap verilir.</summary>
public static class Discovery
{
    public const int Port = 8096;
    private const string Ask = "PRIRODEX-KASA?";
    /// <summary>
    /// Null means not listening; Start returns early while it is set, so repeated calls bind the
    /// port once.
    /// </summary>
    private static UdpClient? Udp;

    public static void Start()
    {
        if (Udp is not null) return;
        try
        {
            Udp = new UdpClient(AddressFamily.InterNetwork);
            Udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Binding to IPAddress.Any receives queries arriving on every IPv4 interface.
            Udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
            _ = Task.Run(Loop);
            Program.Log($"ağda bulunma açık (UDP {Port})");
        }
        catch (Exception e)
        {
            Program.Log($"ağda bulunma açılamadı (UDP {Port}): {e.Message} — terminaller kasayı IP ile bağlanabilir");
            // Resetting the field to null lets a later Start try again.
            Udp?.Dispose();
            Udp = null;
        }
    }

    private static async Task Loop()
    {
        while (Udp is not null)
        {
            try
            {
                var r = await Udp.ReceiveAsync();
                // The trimmed text must match exactly and case-sensitively; Trim tolerates a
                // trailing newline or spaces from the sender.
                if (Encoding.ASCII.GetString(r.Buffer).Trim() != Ask) continue;
                // Hangi arayüzden geldiğini OS'den sor (UDP soketi bağlanır, hiçbir paket gönderilmez)
                var ip = LocalIpFor(r.RemoteEndPoint.Address);
                // ip is an empty string when LocalIpFor fails, and the reply is still sent.
                var yanit = JsonSerializer.Serialize(new { app = "prirodex-kasa", name = Environment.MachineName, ip, port = Stack.LanPort, version = Program.Version });
                var bytes = Encoding.UTF8.GetBytes(yanit);
                await Udp.SendAsync(bytes, bytes.Length, r.RemoteEndPoint);
            }
            catch (ObjectDisposedException) { break; }
            catch (Exception e)
            {
                // Ağ geçici olarak kaybolabilir; kısa bekleyip dinlemeye devam et
                Program.Log("ağda bulunma cevabı verilemedi: " + e.Message);
                // The pause keeps a persistent error from turning the loop into a busy spin of log
                // lines.
                await Task.Delay(1000);
            }
        }
    }

    private static string LocalIpFor(IPAddress remote)
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // The port only completes the Connect call; any failure, such as no route to the
            // asker, makes the method return "".
            s.Connect(remote, Port);
            return ((IPEndPoint)s.LocalEndPoint!).Address.ToString();
        }
        catch { return ""; }
    }
}
