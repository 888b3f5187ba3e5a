/*
 * Tests two tray-side services: ApiClientProvider building a working API client from the base URL
 * in AppSettings, and DriveMountService refusing to mount when the Dokan driver is absent.
 */
using mitaTor.Core;
using mitaTor.Core.Api;
using mitaTor.Windows.Ui;
using Xunit;

namespace mitaTor.Tests;

public class TrayTests
{
    [Fact]
    public async Task ApiClientProvider_BuildsTheClientFromTheSettings()
    {
        using var serwer = new TestServer();
        var klient = ApiClientProvider.GetOrCreate(new AppSettings { ApiBaseUrl = serwer.BaseAddress.ToString() });

        Assert.IsType<GarvolinApiClient>(klient);
        Assert.Null(ApiClientProvider.LastError);
        // A 401 for a wrong password shows the client really talks to the test server.
        var odmowa = await Assert.ThrowsAsync<GarvolinApiException>(() => klient!.LoginAsync(TestServer.Anna, "zle"));
        Assert.Equal(401, odmowa.StatusCode);
    }

    [Fact]
    public async Task DriveMountService_RefusesToMountWithoutTheDokanDriver()
    {
        using var serwer = new TestServer();
        using var montowanie = new DriveMountService();
        // The test expects the driver to be missing on the machine that runs it; mounting then
        // throws, and nothing stays mounted.
        await Assert.ThrowsAsync<DokanMissingException>(() => montowanie.MountAsync(serwer.NewClient("x"), new AppSettings()));
        Assert.False(montowanie.IsMounted);
    }
}
