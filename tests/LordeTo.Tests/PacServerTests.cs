using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace LordeTo.Tests
{
    public class PacServerTests : IDisposable
    {
        private readonly int _port;
        private readonly PacServer _server;
        private readonly HttpClient _client = new HttpClient();

        public PacServerTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            GlobalData.Instance.StartupTimestamp = "1700000000";
            _server = new PacServer(_port);
            _server.StartAsync();
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Dispose();
            GlobalData.Instance.GamePacTxt = null;
        }

        private string Url(string token) => $"http://127.0.0.1:{_port}/?pac={token}";

        [Fact]
        public async Task RightTokenGetsThePacTextOrTheDirectDefault()
        {
            GlobalData.Instance.GamePacTxt = "function FindProxyForURL(url, host) { return \"PROXY 127.0.0.1:1080\"; }";
            var response = await _client.GetAsync(Url("1700000000"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("application/x-ns-proxy-autoconfig", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(GlobalData.Instance.GamePacTxt, await response.Content.ReadAsStringAsync());

            GlobalData.Instance.GamePacTxt = "";
            string fallback = await _client.GetStringAsync(Url("1700000000"));
            Assert.Contains("return \"DIRECT\"", fallback);
        }

        [Fact]
        public async Task WrongTokenIsForbiddenAndPostIsNotAllowed()
        {
            var wrong = await _client.GetAsync(Url("1700000001"));
            Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);

            var missing = await _client.GetAsync($"http://127.0.0.1:{_port}/");
            Assert.Equal(HttpStatusCode.Forbidden, missing.StatusCode);

            var post = await _client.PostAsync(Url("1700000000"), new StringContent(""));
            Assert.Equal(HttpStatusCode.MethodNotAllowed, post.StatusCode);
        }
    }
}
