using System.Globalization;
using System.IO.Ports;
using System.Management;
using System.Text;
using System.Text.Json;

namespace TelteVex;

/// <summary>Seri terazi: port listesi, deneme okuması ve açık oturumla sürekli ağırlık okuma.</summary>
public static class Scale
{
    private static readonly object Gate = new();
    private static Session? Sess;
    /// <summary>
    /// LastGrams holds the weight times 1000, rounded; Stable counts consecutive equal readings.
    /// </summary>
    private sealed class Session { public required SerialPort Port; public byte[]? Command; public long LastGrams; public int Stable; }

    /// <summary>Seri portları aygıt açıklamalarıyla JSON olarak listeler.</summary>
    public static string ComList()
    {
        // Port adını aygıtın açıklamasıyla eşliyoruz
        var desc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Matches names like "USB Serial Device (COM3)"; the last "(COM" is used, giving the
            // key "COM3". If WMI fails, ports are still listed with empty names.
            using var s = new ManagementObjectSearcher("SELECT Name, Manufacturer FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (ManagementObject o in s.Get())
            {
                var nm = o["Name"] as string ?? "";
                var i = nm.LastIndexOf("(COM", StringComparison.Ordinal);
                if (i < 0) continue;
                var p = nm[(i + 1)..].TrimEnd(')');
                // A null Manufacturer leaves a leading space, which the outer Trim removes.
                desc[p] = (o["Manufacturer"] + " " + nm[..i].Trim()).Trim();
            }
        }
        catch { }
        // Default string ordering puts COM10 before COM2.
        var ports = SerialPort.GetPortNames().Distinct().OrderBy(p => p);
        return JsonSerializer.Serialize(ports.Select(p => new { port = p, name = desc.GetValueOrDefault(p, "") }));
    }

    /// <summary>Komut metnini baytlara çevirir; \\, \r, \n, \t ve \xHH kaçışları tanınır.</summary>
    public static byte[] CmdBytes(string cmd)
    {
        // Non-ASCII characters become '?' before escapes are handled.
        var src = Encoding.ASCII.GetBytes(cmd);
        var outp = new List<byte>();
        int i = 0;
        while (i < src.Length)
        {
            // A backslash as the last character is copied as is.
            if (src[i] != (byte)'\\' || i + 1 >= src.Length) { outp.Add(src[i++]); continue; }
            switch ((char)src[i + 1])
            {
                case '\\': outp.Add((byte)'\\'); break;
                case 'r': outp.Add(13); break;
                case 'n': outp.Add(10); break;
                case 't': outp.Add(9); break;
                // Both hex digits must be present: "\x02" yields one byte 0x02 and consumes four
                // characters.
                case 'x' when i + 3 < src.Length && byte.TryParse(Encoding.ASCII.GetString(src, i + 2, 2), NumberStyles.HexNumber, null, out var hx):
                    outp.Add(hx);
                    i += 2;
                    break;
                // Any other escape keeps its backslash, and the next character is read as usual.
                default: outp.Add(src[i++]); continue;
            }
            i += 2;
        }
        return outp.ToArray();
    }

    /// <summary>Gelen baytlardaki son ondalıklı sayıyı ağırlık olarak döner.</summary>
    public static string? ParseWeight(byte[] buf)
    {
        // Only tab, space, line breaks and printable ASCII are kept; other bytes vanish, so the
        // digits on either side of them join.
        var t = new string(buf.Where(c => c is >= 33 and <= 126 or 32 or 9 or 10 or 13).Select(c => (char)c).ToArray());   // yalnız yazdırılabilir karakterler ve satır sonları
        string? last = null;
        // Letters and spaces split tokens; digits, '.', ',', '-' and '+' stay together.
        foreach (var tok in t.Split(c => !char.IsAsciiDigit(c) && c is not ('.' or ',' or '-' or '+')))
        {
            var d = tok.TrimStart('-', '+');
            if (d.Length == 0) continue;
            // So "12" is ignored but "12.0" is accepted.
            if (!(d.Contains('.') || d.Contains(','))) continue;   // ondalık ayırıcısı olmayan sayılar ağırlık sayılmaz
            // A comma is a decimal point here: "1,250" reads as 1.250, not 1250. A leading minus
            // is kept, so a negative net weight after taring stays negative.
            var clean = (tok.StartsWith('-') ? "-" : "") + d.Replace(',', '.');
            // The last valid token wins: "0.500kg\r\n0.520kg" gives "0.520".
            if (double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) last = clean;
        }
        return last;
    }

    /// <summary>
    /// Adjacent separators produce empty strings, which ParseWeight skips.
    /// </summary>
    private static string[] Split(this string s, Func<char, bool> sep)
    {
        var parts = new List<string>();
        var cur = new StringBuilder();
        foreach (var ch in s)
        {
            if (sep(ch)) { parts.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        parts.Add(cur.ToString());
        return parts.ToArray();
    }

    /// <summary>Verilen süre boyunca porttan gelen baytları toplar.</summary>
    private static byte[] Collect(SerialPort p, int ms)
    {
        // Always runs for the full duration, polling every 20 ms, even after data stops.
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        var acc = new List<byte>();
        var chunk = new byte[512];
        while (DateTime.UtcNow < end)
        {
            try { if (p.BytesToRead > 0) { int n = p.Read(chunk, 0, Math.Min(chunk.Length, p.BytesToRead)); acc.AddRange(chunk.Take(n)); } }
            catch (TimeoutException) { }
            Thread.Sleep(20);
        }
        return acc.ToArray();
    }

    /// <summary>
    /// Shows the first 48 bytes; CR and LF appear as '~', other unprintable bytes as '.'.
    /// </summary>
    private static string Sample(byte[] d) =>
        new(d.Take(48).Select(c => (c >= 33 && c <= 126) || c == 32 ? (char)c : (c == 10 || c == 13 ? '~' : '.')).ToArray());

    private static SerialPort OpenPort(string port, int baud)
    {
        // A baud rate below 300 is raised to 300. The short ReadTimeout keeps one Read from
        // blocking past the polling window.
        var sp = new SerialPort(port.Trim(), Math.Max(300, baud)) { ReadTimeout = 100, WriteTimeout = 500 };
        try { sp.Open(); }
        catch (Exception e) { throw new InvalidOperationException($"'{port}' açılamadı: {e.Message} — başka uygulama kullanıyor olabilir"); }
        return sp;
    }

    /// <summary>
    /// Write failures are ignored; the following read then simply finds no data.
    /// </summary>
    private static void Send(SerialPort p, byte[]? cmd) { if (cmd?.Length > 0) { try { p.Write(cmd, 0, cmd.Length); } catch { } } }

    /// <summary>Portu kısa süre açıp deneme okuması yapar; oturum açıkken kullanılamaz.</summary>
    public static string Probe(string port, int baud, string command)
    {
        lock (Gate) { if (Sess is not null) throw new InvalidOperationException("Terazi oturumu açık — önce Bağlantıyı Kes"); }
        using var sp = OpenPort(port, baud);
        if (!string.IsNullOrWhiteSpace(command)) Send(sp, CmdBytes(command));
        var d = Collect(sp, 1800);
        return JsonSerializer.Serialize(new { ok = true, bytes = d.Length, weight = ParseWeight(d), sample = Sample(d) });
    }

    /// <summary>Terazi oturumunu açar.</summary>
    public static string Open(string port, int baud, string command)
    {
        lock (Gate)
        {
            if (Sess is not null) throw new InvalidOperationException("Zaten açık bir terazi oturumu var");
            // If OpenPort throws, Sess stays null and the lock is released.
            Sess = new Session { Port = OpenPort(port, baud), Command = string.IsNullOrWhiteSpace(command) ? null : CmdBytes(command) };
        }
        return JsonSerializer.Serialize(new { ok = true });
    }

    /// <summary>Açık oturumdan ağırlık okur; art arda aynı değer geldiğinde kararlı sayılır.</summary>
    public static string Read()
    {
        // The lock is held through the 260 ms collect, so Close and Open wait for a read in
        // progress.
        lock (Gate)
        {
            var s = Sess ?? throw new InvalidOperationException("Terazi oturumu kapandı");
            Send(s.Port, s.Command);
            var w = ParseWeight(Collect(s.Port, 260));
            double? kg = null; var stable = false;
            // A read with no weight leaves the stable count and the last value unchanged.
            if (w is not null)
            {
                kg = double.Parse(w, CultureInfo.InvariantCulture);
                var grams = (long)Math.Round(kg.Value * 1000);
                // stable becomes true on the second equal reading in a row. Because LastGrams starts
                // at 0, a first reading of 0.000 already counts as stable.
                if (grams == s.LastGrams) { s.Stable++; stable = s.Stable >= 1; } else s.Stable = 0;
                s.LastGrams = grams;
            }
            return JsonSerializer.Serialize(new
            {
                ok = true,
                open = true,
                weight = kg,
                stable
            });
        }
    }

    /// <summary>Oturumu kapatır.</summary>
    public static string Close()
    {
        // Works with no session open; Sess is cleared even if Dispose throws.
        lock (Gate) { try { Sess?.Port.Dispose(); } catch { } Sess = null; }
        return JsonSerializer.Serialize(new { ok = true });
    }
}
