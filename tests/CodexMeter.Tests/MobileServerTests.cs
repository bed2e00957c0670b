/*
 * Drives MobileServer over raw HTTP and UDP on loopback. Wire.Send writes one hand-built request
 * on a TCP socket and splits the reply into a status code and a body. Wire.Json picks a value out
 * of that JSON body by a dotted path. The tests check the pairing code and data that /api/snapshot
 * requires, the shape of its JSON, that nothing but the page is served, and the reply to a
 * discovery datagram; each takes a free port and runs inside a TestEnvironment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace CodexMeter.Tests
{
    internal static class Wire
    {
        // One request over a plain socket (HTTP clients would tidy up paths such as "/../x"); returns status and body.
        public static (int Status, string Body) Send(int port, string requestLine, string headers = "", string body = "")
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            using (NetworkStream stream = client.GetStream())
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                // Content-Length is always sent, 0 for an empty body, and the blank line ends the
                // headers, so any extra headers passed in must each end in CRLF.
                byte[] head = Encoding.UTF8.GetBytes(requestLine + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + headers + "Content-Length: " + data.Length + "\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(data, 0, data.Length);
                // ReadToEnd returns only once the server closes the connection, so the whole reply
                // is read in one go.
                string answer = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                // The status is the second space-separated token of the status line, e.g. 404 from
                // "HTTP/1.1 404 Not Found", and the body starts after the first empty line.
                return (int.Parse(answer.Split(' ')[1], CultureInfo.InvariantCulture), answer.Substring(answer.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4));
            }
        }

        // The value at a dotted path such as "sessions.0.total", as text.
        public static string Json(string text, string path)
        {
            object node = new JavaScriptSerializer().DeserializeObject(text);
            foreach (string key in path.Split('.'))
                node = node is object[] list ? list[int.Parse(key, CultureInfo.InvariantCulture)] : ((Dictionary<string, object>)node)[key];
            // The invariant culture keeps numbers such as 55.5 in dot form.
            return Convert.ToString(node, CultureInfo.InvariantCulture);
        }
    }

    public class MobileServerTests
    {
        [Fact]
        public void SnapshotNeedsTheRightCodeAndData()
        {
            int port = TestEnvironment.FreePort();
            using (new TestEnvironment())
            using (MobileServer server = new MobileServer(port))
            {
                server.Start();
                Assert.True(server.IsRunning, server.ErrorMessage);
                string query = "&deviceId=d1&deviceName=Pixel";
                // A code with an extra prefix is wrong and gets 401; the right code before any
                // Update gets 503.
                Assert.Equal(401, Wire.Send(port, "GET /api/snapshot?code=x" + server.PairingCode + query).Status);
                Assert.Equal(503, Wire.Send(port, "GET /api/snapshot?code=" + server.PairingCode + query).Status);

                UsageSnapshot snapshot = new UsageSnapshot
                {
                    GeneratedAt = DateTime.Now,
                    Today = new TokenUsage { Input = 1000, CachedInput = 400, Output = 234, Total = 1234 },
                    Total = new TokenUsage { Total = 98765 },
                    PrimaryLimit = new RateWindow { UsedPercent = 40, WindowMinutes = 300, ResetsAt = DateTime.Today.AddDays(3) }
                };
                // Two days ago falls in the near7 range and nine days ago does not, so near7
                // totals 500.
                snapshot.Daily.Add(new DailyUsage { Day = DateTime.Today.AddDays(-2), Usage = new TokenUsage { Total = 500 } });
                snapshot.Daily.Add(new DailyUsage { Day = DateTime.Today.AddDays(-9), Usage = new TokenUsage { Total = 7000 } });
                snapshot.TodayProjects.Add(new ProjectUsage { Name = "wo-x", Usage = new TokenUsage { Total = 1234 } });
                snapshot.Agents.Add(new AgentUsage { Agent = "Codex", Today = snapshot.Today, SessionCount = 2 });
                snapshot.Sessions.Add(new SessionUsage { Id = "session-abcdef", ProjectName = "wo-x", UpdatedAt = DateTime.Now, Total = new TokenUsage { Total = 1234 } });
                server.Update(snapshot);

                var answer = Wire.Send(port, "GET /api/snapshot?code=" + server.PairingCode + query);
                Assert.Equal(200, answer.Status);
                Assert.Equal("1234", Wire.Json(answer.Body, "today.total"));
                Assert.Equal("98765", Wire.Json(answer.Body, "total.total"));
                Assert.Equal("500", Wire.Json(answer.Body, "usageRanges.near7.total"));
                Assert.Equal("40", Wire.Json(answer.Body, "primaryLimit.usedPercent"));
                // resetText is the reset date written with the month-day pattern shown.
                Assert.Equal(DateTime.Today.AddDays(3).ToString("M月d日"), Wire.Json(answer.Body, "primaryLimit.resetText"));
                // The project stored as wo-x comes back under a fixed display name.
                Assert.Equal("Codex 用量监控", Wire.Json(answer.Body, "todayProjects.0.name"));
                Assert.Equal("2", Wire.Json(answer.Body, "agents.0.sessionCount"));
                // shortId for the id session-abcdef is abcdef.
                Assert.Equal("abcdef", Wire.Json(answer.Body, "sessions.0.shortId"));
            }
        }

        [Fact]
        public void ServesThePageButNothingOutsideIt()
        {
            int port = TestEnvironment.FreePort();
            using (new TestEnvironment())
            using (MobileServer server = new MobileServer(port))
            {
                server.Start();
                var page = Wire.Send(port, "GET /");
                Assert.Equal(200, page.Status);
                Assert.Contains("/api/snapshot?code=", page.Body);
                // TokenUsageAssistant.exe stands beside the mobile folder.
                Assert.Equal(404, Wire.Send(port, "GET /../TokenUsageAssistant.exe").Status);
                // A percent-encoded slash must be refused as well.
                Assert.Equal(404, Wire.Send(port, "GET /..%2fTokenUsageAssistant.exe").Status);
            }
        }

        [SkippableFact]
        public void AnswersDiscoveryOnLoopback()
        {
            const int discoveryPort = 47846;
            // Binding the discovery port on every interface first shows whether another process
            // holds it; if one does, the test is skipped instead of failing.
            try { new UdpClient(new IPEndPoint(IPAddress.Any, discoveryPort)).Close(); }
            catch (SocketException) { Skip.If(true, "UDP port " + discoveryPort + " is taken"); }
            int port = TestEnvironment.FreePort();
            using (new TestEnvironment())
            using (MobileServer server = new MobileServer(port))
            using (UdpClient phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                server.Start();
                phone.Client.ReceiveTimeout = 5000;
                byte[] question = Encoding.ASCII.GetBytes("CODEX_METER_DISCOVER_V1");
                phone.Send(question, question.Length, new IPEndPoint(IPAddress.Loopback, discoveryPort));
                IPEndPoint from = null;
                string answer = Encoding.UTF8.GetString(phone.Receive(ref from));
                Assert.Equal("CodexMeter", Wire.Json(answer, "service"));
                // The reply names the HTTP port the server was given, not the discovery port.
                Assert.Equal(port.ToString(CultureInfo.InvariantCulture), Wire.Json(answer, "port"));
            }
        }
    }
}
