using System.Diagnostics;
using Xunit;

namespace TelteVex.Tests;

public class ProgramTests
{
    static string Logged() => File.ReadAllText(TelteVex.Program.LogPath);

    [Fact]
    public void Run_ReturnsCodeAndOutput_AndLogsErrorOutput()
    {
        var (code, output) = TelteVex.Program.Run("sh", ["-c", "echo ' merhaba '; echo sorun >&2; exit 3"], "deneme-run");
        Assert.Equal((3, "merhaba"), (code, output));
        Assert.Contains("deneme-run.err] sorun", Logged());
    }

    [Fact]
    public void Run_KillsAProcessPastItsTimeout_OrOneThatCannotStart()
    {
        var watch = Stopwatch.StartNew();
        Assert.Equal((-1, ""), TelteVex.Program.Run("sleep", ["20"], "uyku", timeoutMs: 300));
        Assert.Equal((-1, ""), TelteVex.Program.Run("sleep", ["20"], "uyku-yakalamasız", timeoutMs: 300, capture: false));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        Assert.Contains("uyku: 0 sn'de bitmedi, durduruldu", Logged());
        Assert.Equal((-1, ""), TelteVex.Program.Run("/yok/boyle-bir-program", [], "yok"));
        Assert.Contains("yok çalıştırılamadı", Logged());
    }

    [Fact]
    public void Spawn_StreamsOutputLinesToTheLog()
    {
        using var p = TelteVex.Program.Spawn("sh", ["-c", "echo satır1; echo satır2 >&2"], "akış")!;
        p.WaitForExit();
        Assert.Contains("akış] satır1", Logged());
        Assert.Contains("akış.err] satır2", Logged());
    }
}
