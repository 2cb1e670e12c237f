using System.Security.Cryptography;
using TelteVex;
using Xunit;

namespace TelteVex.Tests;

public class UpdaterTests
{
    [Theory]
    [InlineData("1.2.10", "1.2.9", true)]
    [InlineData("2.0", "1.9.9", true)]
    [InlineData("1.2.9", "1.2.10", false)]
    [InlineData("1.4.0", "1.4.0", false)]
    [InlineData("yeni", "1.0.0", false)]
    [InlineData("1.0.1", "", false)]
    public void IsNewer_ComparesNumerically(string remote, string local, bool newer) =>
        Assert.Equal(newer, Updater.IsNewer(remote, local));

    [Fact]
    public void Verify_PassesOnlyTheFileThatWasSigned_WithTheGivenKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pub = key.ExportSubjectPublicKeyInfoPem();
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, [1, 2, 3, 4]);
        var sig = Convert.ToBase64String(key.SignData(File.ReadAllBytes(file), HashAlgorithmName.SHA256));

        Assert.True(Updater.Verify(file, sig, pub));
        // No update.pub is embedded in this build, so without a key every installer is refused.
        Assert.False(Updater.Verify(file, sig));
        Assert.False(Updater.Verify(file, "imza-değil", pub));
        File.WriteAllBytes(file, [1, 2, 3, 5]);
        Assert.False(Updater.Verify(file, sig, pub));
        File.Delete(file);
    }
}
