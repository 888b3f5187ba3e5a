/*
 * Tests GarvolinApiClient against a DriveServer that TestServer starts inside the test process.
 * The tests cover saving, restoring and ending a session through the session file. They check how
 * login, missing-session, missing-path and connection failures map to GarvolinApiException. They
 * also move file content by simple upload, by whole and ranged download and by multipart upload.
 * Each test gets its own server and temporary directory, so stored files and the used quota start
 * empty.
 */
using System.Text;
using mitaTor.Core.Api;
using Xunit;

namespace mitaTor.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task Session_IsSavedRestoredAndEndedByLogout()
    {
        using var serwer = new TestServer();
        var klient = await serwer.SignedInAsync(TestServer.Anna);
        // The server is expected to build the user id by putting "u-" in front of the account
        // email.
        Assert.Equal("u-" + TestServer.Anna, klient.Session!.UserId);

        // NewClient with the same name points at the session file that SignedInAsync wrote, so
        // this second client can restore the first one's session without logging in.
        var drugi = serwer.NewClient(TestServer.Anna);
        Assert.True(await drugi.RestoreSessionAsync());
        Assert.Equal(TestServer.Anna, drugi.Session!.Email);
        Assert.Empty((await drugi.ListAsync("", null)).Items);

        // The file is copied before logout, so the copy still holds the token that LogoutAsync
        // then ends.
        File.Copy(serwer.Dir.File(TestServer.Anna + ".session.json"), serwer.Dir.File("kopia.session.json"));
        await drugi.LogoutAsync();
        Assert.False(drugi.IsAuthenticated);
        // After logout, nothing under the original session name can be restored.
        Assert.False(await serwer.NewClient(TestServer.Anna).RestoreSessionAsync());
        var zKopii = serwer.NewClient("kopia");
        // The copy still holds the old token, so its failure shows that the server itself ended
        // the session; the client also stays unauthenticated after the failed restore.
        Assert.False(await zKopii.RestoreSessionAsync());
        Assert.False(zKopii.IsAuthenticated);
    }

    [Fact]
    public async Task Errors_AreMappedToGarvolinApiException()
    {
        using var serwer = new TestServer();
        var zle = await Assert.ThrowsAsync<GarvolinApiException>(() => serwer.NewClient("x").LoginAsync(TestServer.Anna, "zle"));
        Assert.True(zle.IsAuthError);
        var bezSesji = await Assert.ThrowsAsync<GarvolinApiException>(() => serwer.NewClient("y").GetQuotaAsync());
        Assert.Equal(401, bezSesji.StatusCode);

        var klient = await serwer.SignedInAsync(TestServer.Anna);
        var brak = await Assert.ThrowsAsync<GarvolinApiException>(() => klient.GetMetadataAsync("nie/ma.txt"));
        Assert.Equal(404, brak.StatusCode);
        Assert.False(brak.IsTransient);

        // Connecting to a loopback port with nothing listening fails before any HTTP response
        // arrives, so the exception has no status code and is classed as transient.
        var offline = await Assert.ThrowsAsync<GarvolinApiException>(() => new GarvolinApiClient(new Uri("http://127.0.0.1:9/")).GetQuotaAsync());
        Assert.Null(offline.StatusCode);
        Assert.True(offline.IsTransient);
    }

    [Fact]
    public async Task Content_GoesUpAndComesBackWholeRangedAndInParts()
    {
        using var serwer = new TestServer();
        var klient = await serwer.SignedInAsync(TestServer.Anna);
        await klient.CreateFolderAsync("dok");
        // The text is 15 characters but 17 UTF-8 bytes, since two of its letters take two bytes
        // each; that 17 comes back in the quota check.
        var item = await klient.UploadSimpleAsync("dok/a.txt", new MemoryStream(Encoding.UTF8.GetBytes("zawartość pliku")));
        Assert.Equal("dok/a.txt", item.Path);
        Assert.False(string.IsNullOrEmpty(item.ETag));

        using (var czytnik = new StreamReader(await klient.DownloadAsync("dok/a.txt")))
        {
            Assert.Equal("zawartość pliku", czytnik.ReadToEnd());
        }

        // Offset 12 skips the 12 bytes before "pliku", and length 5 covers exactly that word.
        using (var czytnik = new StreamReader(await klient.DownloadRangeAsync("dok/a.txt", 12, 5)))
        {
            Assert.Equal("pliku", czytnik.ReadToEnd());
        }

        // The declared total of 6 bytes matches the two 3-byte parts below.
        var id = await klient.UploadStartAsync("dok/duzy.bin", 6);
        // The second part is sent first; the list passed to UploadCompleteAsync sets the order,
        // and the stored file reads 1 to 6.
        var druga = await klient.UploadPartAsync(id, 2, new MemoryStream(new byte[] { 4, 5, 6 }));
        var pierwsza = await klient.UploadPartAsync(id, 1, new MemoryStream(new byte[] { 1, 2, 3 }));
        var duzy = await klient.UploadCompleteAsync(id, new[] { pierwsza, druga });
        Assert.Equal(6, duzy.Size);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, File.ReadAllBytes(serwer.DataFile("dok/duzy.bin")));

        var porzucona = await klient.UploadStartAsync("dok/porzucony.bin", 3);
        await klient.UploadPartAsync(porzucona, 1, new MemoryStream(new byte[3]));
        // An aborted upload cannot be completed afterwards, and its uploaded 3-byte part is not
        // charged to the quota.
        await klient.UploadAbortAsync(porzucona);
        await Assert.ThrowsAsync<GarvolinApiException>(() => klient.UploadCompleteAsync(porzucona, new[] { pierwsza }));
        // Used bytes are 17 for a.txt plus 6 for duzy.bin; the folder adds nothing.
        Assert.Equal(17 + 6, (await klient.GetQuotaAsync()).UsedBytes);
    }
}
