/*
 * Exercises ApiProxyServer end to end over raw HTTP on free local ports. WriteProviders puts a
 * providers file in the test environment's data folder. The first test also runs an HttpListener
 * as the upstream, which logs every forwarded request into seen. That upstream answers with a
 * usage block whose numbers the test then expects in api-proxy-usage.jsonl and in
 * ApiProxyUsageReader's sessions. The second test starts the proxy with no file written and checks
 * the health answer and the 400 and 404 refusals.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace CodexMeter.Tests
{
    public class ApiProxyTests
    {
        const string Chat = "POST /v1/chat/completions";
        /// <summary>
        /// The model is qwen-plus, so without a provider header the request should match the qwen
        /// provider's "qwen" prefix.
        /// </summary>
        const string Ask = "{\"model\":\"qwen-plus\",\"messages\":[{\"role\":\"user\",\"content\":\"你好\"}]}";

        /// <summary>
        /// These usage numbers are what the reader must give back for the qwen session: prompt 100,
        /// cached 40, completion 20, reasoning 5, total 120.
        /// </summary>
        static string Answer(string model)
        {
            return "{\"id\":\"chatcmpl-1\",\"model\":\"" + model + "\",\"choices\":[{\"message\":{\"content\":\"好的\"}}],"
                + "\"usage\":{\"prompt_tokens\":100,\"completion_tokens\":20,\"total_tokens\":120,"
                + "\"prompt_tokens_details\":{\"cached_tokens\":40},\"completion_tokens_details\":{\"reasoning_tokens\":5}}}";
        }

        static string Provider(string id, string name, string baseUrl, string key, string prefix)
        {
            return "{\"id\":\"" + id + "\",\"displayName\":\"" + name + "\",\"enabled\":true,\"baseUrl\":\"" + baseUrl
                + "\",\"apiKey\":\"" + key + "\",\"modelPrefixes\":[\"" + prefix + "\"]}";
        }

        /// <summary>
        /// The default provider is always deepseek. The second test rewrites this file after Start
        /// and expects the next request to see the change.
        /// </summary>
        static void WriteProviders(TestEnvironment env, params string[] providers)
        {
            Directory.CreateDirectory(env.DataFolder);
            File.WriteAllText(Path.Combine(env.DataFolder, "api-proxy-providers.json"),
                "{\"defaultProvider\":\"deepseek\",\"providers\":[" + string.Join(",", providers) + "]}");
        }

        [Fact]
        public void ForwardsToTheChosenProviderAndRecordsUsage()
        {
            int port = TestEnvironment.FreePort();
            string upstream = "http://127.0.0.1:" + TestEnvironment.FreePort();
            // Holds one entry per upstream request: path, Authorization header and body. The
            // listener thread appends to it under this lock.
            List<string> seen = new List<string>();
            using (TestEnvironment env = new TestEnvironment())
            using (HttpListener listener = new HttpListener())
            using (ApiProxyServer proxy = new ApiProxyServer(port))
            {
                listener.Prefixes.Add(upstream + "/");
                listener.Start();
                new Thread(() =>
                {
                    while (true)
                    {
                        HttpListenerContext context;
                        // Disposing the listener at the end of the using block makes GetContext
                        // throw, which ends this thread.
                        try { context = listener.GetContext(); } catch { return; }
                        string path = context.Request.Url.AbsolutePath;
                        lock (seen) seen.Add(path + " " + context.Request.Headers["Authorization"] + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                        // The answer's model shows which provider was reached: paths under /qw get
                        // qwen-plus, all others get deepseek-chat.
                        string answer = Answer(path.StartsWith("/qw") ? "qwen-plus" : "deepseek-chat");
                        // A streamed request first gets a chunk with usage null, then the full
                        // answer as the last data event, then [DONE]. So the usage arrives only in
                        // that last event, and the proxy has to keep the last usage it sees.
                        if (seen.Last().Contains("\"stream\":true")) answer = "data: {\"model\":\"deepseek-chat\",\"choices\":[{\"delta\":{\"content\":\"好\"}}],\"usage\":null}\n\n"
                            + "data: " + answer + "\n\ndata: [DONE]\n\n";
                        // Any path ending in /models gets a 401 with an error body, to check that
                        // refusals pass through.
                        if (path.EndsWith("/models")) { context.Response.StatusCode = 401; answer = "{\"error\":{\"message\":\"bad key\"}}"; }
                        byte[] body = Encoding.UTF8.GetBytes(answer);
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();
                // One base URL ends with a slash and one does not; the paths asserted below show
                // both joined to /chat/completions without a doubled slash.
                WriteProviders(env, Provider("deepseek", "DeepSeek", upstream + "/ds/v1", "sk-ds", "deepseek"),
                    Provider("qwen", "通义千问", upstream + "/qw/v1/", "sk-qw", "qwen"));
                proxy.Start();

                var byModel = Wire.Send(port, Chat, "Content-Type: application/json\r\n", Ask);
                Assert.Equal(200, byModel.Status);
                Assert.Equal(Answer("qwen-plus"), byModel.Body);
                // The header names deepseek although the model is qwen-plus, and the deepseek-chat
                // answer shows the header wins over the prefix.
                var byHeader = Wire.Send(port, Chat, "X-Token-Provider: deepseek\r\n", Ask);
                Assert.Equal(Answer("deepseek-chat"), byHeader.Body);
                // Each provider's key goes upstream as a Bearer token, and the request body is
                // forwarded unchanged.
                Assert.Equal(new[] { "/qw/v1/chat/completions Bearer sk-qw " + Ask, "/ds/v1/chat/completions Bearer sk-ds " + Ask }, seen);

                // An upstream refusal goes back with its own status and reason.
                var refused = (HttpWebResponse)Assert.Throws<WebException>(() => WebRequest.Create("http://127.0.0.1:" + port + "/v1/models").GetResponse()).Response;
                Assert.Equal("401 Unauthorized", (int)refused.StatusCode + " " + refused.StatusDescription);
                refused.Close();

                var streamed = Wire.Send(port, Chat, "X-Token-Provider: deepseek\r\n", Ask.Replace("}]}", "}],\"stream\":true}"));
                Assert.StartsWith("data: ", streamed.Body);

                // There are three lines for the three chat calls; the refused /v1/models call adds
                // none.
                Assert.Equal(3, File.ReadAllLines(Path.Combine(env.DataFolder, "api-proxy-usage.jsonl")).Length);
                List<SessionUsage> sessions = new ApiProxyUsageReader().ReadSessions();
                // 240 is 120 from the header-routed call plus 120 from the streamed call's final
                // usage, both landing in one DeepSeek session.
                Assert.Equal(240, sessions.Single(s => s.AgentName == "DeepSeek").Total.Total);
                Assert.Equal(new[] { "DeepSeek deepseek-chat", "通义千问 qwen-plus" }, sessions.Select(s => s.AgentName + " " + s.ModelName).OrderBy(s => s));
                SessionUsage qwen = sessions.Single(s => s.AgentName == "通义千问");
                Assert.Equal("API代理 · 通义千问", qwen.ProjectName);
                Assert.Equal(new long[] { 100, 40, 20, 5, 120 }, new[] { qwen.Total.Input, qwen.Total.CachedInput, qwen.Total.Output, qwen.Total.Reasoning, qwen.Total.Total });
                Assert.Single(qwen.Events);
            }
        }

        [Fact]
        public void AnswersHealthAndRefusesWhatItCannotForward()
        {
            int port = TestEnvironment.FreePort();
            using (TestEnvironment env = new TestEnvironment())
            using (ApiProxyServer proxy = new ApiProxyServer(port))
            {
                proxy.Start();
                // Nothing was written before Start, so the sample file Start writes has no enabled
                // provider and configuredProviders is "0".
                var health = Wire.Send(port, "GET /health");
                Assert.Equal(200, health.Status);
                Assert.Equal("0", Wire.Json(health.Body, "configuredProviders"));
                // Only /v1 paths are forwarded, so /v2 gets 404.
                Assert.Equal(404, Wire.Send(port, "GET /v2/models").Status);

                // Start() wrote the sample, where every provider is off.
                var none = Wire.Send(port, Chat, "", Ask);
                Assert.Equal(400, none.Status);
                Assert.StartsWith("未找到可用服务商", Wire.Json(none.Body, "error.message"));

                // The test expects a 400 naming the missing key rather than a connection error, so
                // nothing needs to listen on port 9.
                WriteProviders(env, Provider("qwen", "通义千问", "http://127.0.0.1:9/v1", "", "qwen"));
                var noKey = Wire.Send(port, Chat, "", Ask);
                Assert.Equal(400, noKey.Status);
                Assert.StartsWith("通义千问 尚未填写 API Key", Wire.Json(noKey.Body, "error.message"));
            }
        }
    }
}
