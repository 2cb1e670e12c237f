using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace InposGmp3Bridge.Tests;

/// <summary>The built bridge started under mono on a free port, as a user starts it, with what it
/// logged and what the register's printer (the stand-in's standard error) printed.</summary>
public sealed class Bridge : IDisposable
{
    static readonly string Exe = typeof(Bridge).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "BridgeExe").Value!;
    static readonly HttpClient Http = new();
    readonly Process _process;
    readonly StringBuilder _log = new(), _printer = new();
    readonly int _port;

    public Bridge() : this("ab123") { }

    internal Bridge(string? sicil)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        _port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var si = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Exe, "--http_port", _port.ToString() }.Concat(sicil is null ? [] : ["--sicil", sicil]))
            si.ArgumentList.Add(a);
        _process = Process.Start(si)!;
        _process.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_printer) _printer.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (!SpinWait.SpinUntil(() => Log.Contains("Köprü hazır"), 30000)) throw new Exception("bridge did not start:\n" + Log);
    }

    public string Log { get { lock (_log) return _log.ToString(); } }

    public int PrintedLength { get { lock (_printer) return _printer.Length; } }

    /// <summary>What the printer printed since <paramref name="from"/>, once <paramref name="expect"/> is among it.</summary>
    public string PrintedSince(int from, string expect)
    {
        string Since() { lock (_printer) return _printer.ToString(from, _printer.Length - from); }
        SpinWait.SpinUntil(() => Since().Contains(expect), 5000);
        return Since();
    }

    public JsonElement Get(string path) => Answer(Http.GetAsync($"http://127.0.0.1:{_port}{path}"));

    /// <summary>A POST as a program sends it, or as a browser page at <paramref name="origin"/> does.</summary>
    public JsonElement Post(string path, string body, string? origin = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{_port}{path}") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (origin is not null) request.Headers.Add("Origin", origin);
        return Answer(Http.SendAsync(request));
    }

    static JsonElement Answer(Task<HttpResponseMessage> response) =>
        JsonDocument.Parse(response.Result.Content.ReadAsStringAsync().Result).RootElement;

    public void Dispose()
    {
        try { _process.Kill(); } catch { }
        _process.Dispose();
    }
}
