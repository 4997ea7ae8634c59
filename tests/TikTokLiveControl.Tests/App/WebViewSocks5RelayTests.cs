using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TikTokLiveControl.App;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Tests.App;

public class WebViewSocks5RelayTests
{
    /// <summary>
    /// Needs microsocks on PATH. The port is probed up to 50 times, 100 ms apart (about 5 s), and
    /// the method returns even if the port never opened.
    /// </summary>
    private static (Process Proxy, int Port) StartMicrosocks()
    {
        var port = TestHttpServer.FreePort();
        var proxy = Process.Start(new ProcessStartInfo("microsocks", $"-i 127.0.0.1 -p {port} -u relayuser -P relaypass") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        for (var i = 0; i < 50; i++)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        return (proxy, port);
    }

    private static ProxyProfileModel Profile(int port, string password) => new()
    {
        Enabled = true,
        ProxyType = "socks5",
        Host = "127.0.0.1",
        Port = port,
        Username = "relayuser",
        Password = password
    };

    [Fact]
    public async Task Browser_connection_is_carried_through_the_authenticated_upstream_to_the_target()
    {
        var (proxy, proxyPort) = StartMicrosocks();
        using var _ = proxy;
        var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        var echoTask = Task.Run(async () =>
        {
            using var peer = await echo.AcceptTcpClientAsync();
            var buffer = new byte[64];
            var n = await peer.GetStream().ReadAsync(buffer);
            await peer.GetStream().WriteAsync(buffer.AsMemory(0, n));
        });
        using var relay = new WebViewSocks5Relay(Profile(proxyPort, "relaypass"), (_, _) => { });
        var relayPort = new Uri(relay.LocalProxyUri).Port;

        using var client = new TcpClient("127.0.0.1", relayPort);
        var stream = client.GetStream();
        // SOCKS5 greeting: version 5, one method, method 0 (no auth). The reply 5,0 shows the
        // browser side needs no credentials; the relay supplies them upstream.
        await stream.WriteAsync(new byte[] { 5, 1, 0 });
        Assert.Equal(new byte[] { 5, 0 }, await ReadAsync(stream, 2));
        var target = ((IPEndPoint)echo.LocalEndpoint).Port;
        await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(target >> 8), (byte)target });
        // The reply to an IPv4 CONNECT is 10 bytes, and byte 1 is 0 on success.
        Assert.Equal(0, (await ReadAsync(stream, 10))[1]);
        await stream.WriteAsync(Encoding.ASCII.GetBytes("ping through relay"));

        // 18 is the length of "ping through relay".
        Assert.Equal("ping through relay", Encoding.ASCII.GetString(await ReadAsync(stream, 18)));
        await echoTask;
        Assert.StartsWith("socks5://127.0.0.1:", relay.LocalProxyUri);
        proxy.Kill();
        echo.Stop();
    }

    [Fact]
    public async Task Wrong_password_and_unusable_profiles_are_reported()
    {
        var (proxy, proxyPort) = StartMicrosocks();
        using var _ = proxy;
        using var relay = new WebViewSocks5Relay(Profile(proxyPort, "wrong"), (_, _) => { });

        var result = await relay.TestConnectAsync("127.0.0.1", 9, CancellationToken.None);

        Assert.False(result.Ok);
        Assert.Contains("username/password authentication failed", result.Message, StringComparison.OrdinalIgnoreCase);
        // A profile with port 0 is not usable.
        Assert.False(WebViewSocks5Relay.IsUsable(new ProxyProfileModel { Enabled = true, Host = "127.0.0.1", Port = 0 }));
        Assert.Equal(string.Empty, WebViewSocks5Relay.BuildFingerprint(null));
        // Fingerprints differ when only the password differs.
        Assert.NotEqual(WebViewSocks5Relay.BuildFingerprint(Profile(proxyPort, "a")), WebViewSocks5Relay.BuildFingerprint(Profile(proxyPort, "b")));
        proxy.Kill();
    }

    /// <summary>
    /// Reads until count bytes arrive, because one read may return fewer. A 0-byte read means the
    /// peer closed. Each call gives up after 10 s.
    /// </summary>
    private static async Task<byte[]> ReadAsync(NetworkStream stream, int count)
    {
        var buffer = new byte[count];
        var read = 0;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (read < count)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), timeout.Token);
            Assert.NotEqual(0, n);
            read += n;
        }

        return buffer;
    }
}
