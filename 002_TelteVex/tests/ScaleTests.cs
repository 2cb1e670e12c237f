using System.Diagnostics;
using System.Text;
using System.Text.Json;
using TelteVex;
using Xunit;

namespace TelteVex.Tests;

/// <summary>A socat pseudo-terminal pair stands in for the scale's cable: the till opens one end,
/// the test writes the scale's output into the other.</summary>
public sealed class ScaleTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("terazi").FullName;
    readonly Process _socat;

    public ScaleTests()
    {
        _socat = Process.Start("socat", [$"pty,raw,echo=0,link={_dir}/kasa", $"pty,raw,echo=0,link={_dir}/terazi"]);
        Assert.True(SpinWait.SpinUntil(() => File.Exists(_dir + "/kasa") && File.Exists(_dir + "/terazi"), 5000));
    }

    string Till => new FileInfo(_dir + "/kasa").LinkTarget!;

    FileStream TheScale() => new(_dir + "/terazi", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);

    static void Say(FileStream scale, string text) { scale.Write(Encoding.ASCII.GetBytes(text)); scale.Flush(); }

    public void Dispose()
    {
        Scale.Close();
        _socat.Kill();
        _socat.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Session_ReadsTheWeightWithItsStableFlag_ProbeWaitsForClose()
    {
        using var scale = TheScale();
        Assert.Equal("""{"ok":true}""", Scale.Open(Till, 9600, @"P\r\n"));
        Assert.Throws<InvalidOperationException>(() => Scale.Open(Till, 9600, ""));
        Say(scale, "ST GS  1.250 kg\r\n");
        Assert.Equal("""{"ok":true,"open":true,"weight":1.25,"stable":false}""", Scale.Read());
        var sent = new byte[3];
        scale.ReadExactly(sent);
        Assert.Equal("P\r\n"u8.ToArray(), sent);
        Say(scale, "ST GS  1.250 kg\r\n");
        Assert.Equal("""{"ok":true,"open":true,"weight":1.25,"stable":true}""", Scale.Read());
        Say(scale, "US GS  1.300 kg\r\n");
        Assert.Equal("""{"ok":true,"open":true,"weight":1.3,"stable":false}""", Scale.Read());
        var refused = Assert.Throws<InvalidOperationException>(() => Scale.Probe(Till, 9600, ""));
        Assert.Contains("Terazi oturumu açık", refused.Message);

        Assert.Equal("""{"ok":true}""", Scale.Close());
        Assert.Throws<InvalidOperationException>(() => Scale.Read());
        Say(scale, "0.500kg\r\n");
        var probe = JsonDocument.Parse(Scale.Probe(Till, 9600, "")).RootElement;
        Assert.Equal("0.500", probe.GetProperty("weight").GetString());
        Assert.Equal("0.500kg~~", probe.GetProperty("sample").GetString());
    }

    [Fact]
    public void Open_OfAPortThatIsNotThere_IsRefused()
    {
        var e = Assert.Throws<InvalidOperationException>(() => Scale.Open(_dir + "/yok", 9600, ""));
        Assert.Contains("açılamadı", e.Message);
        Assert.Throws<InvalidOperationException>(() => Scale.Read());
    }

    [Theory]
    [InlineData("0.500kg\r\n0.520kg\r\n", "0.520")]
    [InlineData("1.250\r\n1.260\r\n", "1.260")]
    [InlineData("\u0002 -1,250 kg\u0003", "-1.250")]
    [InlineData("N 12 kg", null)]
    [InlineData("", null)]
    public void ParseWeight_TakesTheLastDecimalNumber(string input, string? weight) =>
        Assert.Equal(weight, Scale.ParseWeight(Encoding.ASCII.GetBytes(input)));

    [Theory]
    [InlineData(@"P\r\n", new byte[] { 0x50, 13, 10 })]
    [InlineData(@"\x02W\x03\t", new byte[] { 2, 0x57, 3, 9 })]
    [InlineData(@"a\\b\", new byte[] { 0x61, 0x5C, 0x62, 0x5C })]
    public void CmdBytes_TurnsEscapesIntoBytes(string command, byte[] bytes) =>
        Assert.Equal(bytes, Scale.CmdBytes(command));
}
