/*
 * Starts a DriveServer on a free loopback port with two fixed accounts and keeps its data in a
 * TempDir. It also hands out API clients whose session files live in that same directory.
 */
using System.Net;
using System.Net.Sockets;
using GarvolinServer;
using mitaTor.Core.Api;

namespace mitaTor.Tests;

/// <summary>Zastępczy serwer garvoLin uruchomiony w procesie testu, na wolnym porcie.</summary>
public sealed class TestServer : IDisposable
{
    public const string Anna = "anna@example.com";
    public const string Piotr = "piotr@example.com";

    private readonly DriveServer _serwer;

    public TestServer(int pageSize = 200, long quotaBytes = 1L << 30)
    {
        // Binding to port 0 lets the system pick a free port, which is released again so the
        // server can bind it.
        var nasluch = new TcpListener(IPAddress.Loopback, 0);
        nasluch.Start();
        var port = ((IPEndPoint)nasluch.LocalEndpoint).Port;
        nasluch.Stop();
        _serwer = new DriveServer(Dir.File("data"), port, new Dictionary<string, string> { [Anna] = "haslo1", [Piotr] = "haslo2" }, quotaBytes, pageSize);
        _serwer.Start();
    }

    public TempDir Dir { get; } = new();

    public Uri BaseAddress => _serwer.BaseAddress;

    /// <summary>
    /// API paths map to files under data/files in the temp directory.
    /// </summary>
    public string DataFile(string apiPath) => Path.Combine(Dir.File("data"), "files", apiPath);

    public GarvolinApiClient NewClient(string sessionName) => new(BaseAddress, Dir.File(sessionName + ".session.json"));

    public async Task<GarvolinApiClient> SignedInAsync(string email)
    {
        var klient = NewClient(email);
        // The first account gets its own password; every other email gets the second account's.
        await klient.LoginAsync(email, email == Anna ? "haslo1" : "haslo2");
        return klient;
    }

    public void Dispose()
    {
        // The server stops before its data directory is deleted.
        _serwer.Dispose();
        Dir.Dispose();
    }
}
