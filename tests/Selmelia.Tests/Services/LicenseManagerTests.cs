/*
 * Checks that licence files in several formats, none written on this machine, leave LicenseManager
 * on Free both in the returned result and in CurrentLicense.
 */
using System.Net;
using System.Net.Sockets;
using Selmelia.Utilities;

namespace Selmelia.Tests.Services;

[Collection(ServicesCollection.Name)]
public class LicenseManagerTests(TempProfile profile)
{
    [Theory]
    [InlineData("V3|bm90LWEtbGljZW5jZQ==")]
    [InlineData("V2|bm90LWEtbGljZW5jZQ==|0000")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAA==")]
    public async Task ALicenceFileNotWrittenOnThisMachineLeavesTheUserOnFree(string fileContent)
    {
        Directory.CreateDirectory(profile.AppData);
        var licenseFile = Path.Combine(profile.AppData, "license.dat");
        File.WriteAllText(licenseFile, fileContent);
        var previousProxy = HttpClient.DefaultProxy;
        // Any web request (connectivity check, licence server) goes to a closed loopback port.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        // Once the listener stops, its port refuses connections, so every proxied request fails at
        // once instead of waiting for a timeout.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port);
        closed.Stop();
        try
        {
            var manager = new LicenseManager();
            var validated = await manager.ValidateCurrentLicense();

            Assert.Equal(("Free", false), (validated.LicenseType, validated.IsValid));
            Assert.Equal(("Free", false), (manager.CurrentLicense.LicenseType, manager.CurrentLicense.IsValid));
        }
        finally
        {
            HttpClient.DefaultProxy = previousProxy;
            // The profile is shared by the whole collection, so removing the file lets later tests
            // start without a licence.
            File.Delete(licenseFile);
        }
    }
}
