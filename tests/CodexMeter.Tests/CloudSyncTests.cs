/*
 * Exercises CloudSyncClient and MobileServer against a CloudBackend started for each test on a
 * free local port. The constructor writes cloud-sync.json into the test data folder with that
 * endpoint and the Owner token. A fresh CloudSyncClient then reads its endpoint and token from
 * that file, so deleting it leaves a client with no configuration. Raw HTTP checks go through Send
 * and Status, which attach a bearer token so each test can see which token the backend accepts
 * (200), refuses (401) or forbids (403). Dispose stops the backend before removing the folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using CloudServer;
using Xunit;

namespace CodexMeter.Tests
{
    // Each test: fresh folders, the stand-in cloud on a free port, cloud-sync.json pointing at it with the owner token.
    public sealed class CloudSyncTests : IDisposable
    {
        /// <summary>
        /// The token the backend is created with and the first one written to the config; rotation
        /// and recovery later retire it.
        /// </summary>
        private const string Owner = "owner-1";
        /// <summary>
        /// One client is shared by every test, and each request sets its own Authorization header,
        /// so no per-test state lives on the client.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly TestEnvironment _env = new TestEnvironment();
        private readonly CloudBackend _server;
        private readonly string _endpoint;

        public CloudSyncTests()
        {
            int port = TestEnvironment.FreePort();
            _endpoint = "http://127.0.0.1:" + port;
            _server = new CloudBackend(port, Owner);
            Directory.CreateDirectory(_env.DataFolder);
            // Built by string concatenation, so the endpoint and token must need no JSON escaping;
            // here they hold only letters, digits, dots, colons and hyphens.
            File.WriteAllText(ConfigFile, "{\"endpoint\":\"" + _endpoint + "\",\"token\":\"" + Owner + "\"}");
        }

        private string ConfigFile { get { return Path.Combine(_env.DataFolder, "cloud-sync.json"); } }

        public void Dispose()
        {
            _server.Dispose();
            _env.Dispose();
        }

        /// <summary>
        /// Blocks on SendAsync through Result and returns the response whatever its status; the
        /// method defaults to GET, and a UTF-8 JSON body is attached only when json is given.
        /// </summary>
        private HttpResponseMessage Send(string token, string path, HttpMethod method = null, string json = null)
        {
            var request = new HttpRequestMessage(method ?? HttpMethod.Get, _endpoint + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return Http.SendAsync(request).Result;
        }

        private int Status(string token, string path) { return (int)Send(token, path).StatusCode; }

        /// <summary>
        /// Seeds the backend with a snapshot as the owner, so the later reads, export and delete
        /// find stored data; the export test looks for this appName value.
        /// </summary>
        private void PutSnapshot() { Assert.Equal(200, (int)Send(Owner, "/v1/snapshot", HttpMethod.Put, "{\"appName\":\"Token用量助手\"}").StatusCode); }

        [Fact]
        public void SyncUploadsAndDeviceTokenReadsItBack()
        {
            var client = new CloudSyncClient();
            client.TrySync(new UsageSnapshot { GeneratedAt = DateTime.Now, Total = new TokenUsage { Total = 4242 } });
            // Polls the owner read up to 100 times at 100 ms, about ten seconds, until the
            // snapshot is readable, so the device read below does not run before the upload is
            // visible.
            for (int i = 0; i < 100 && Status(Owner, "/v1/snapshot") != 200; i++) Thread.Sleep(100);

            HttpResponseMessage read = Send(client.GetOrCreateDeviceToken("phone-1", "Pixel"), "/v1/snapshot");
            Assert.Equal(200, (int)read.StatusCode);
            // The 4242 set on Total must appear in the JSON the device token reads.
            Assert.Contains("\"total\":4242", Text(read));
            // After the single pairing above, the account summary reports one authorised device.
            Assert.Contains("授权设备：1 台", client.GetAccountSummary());
        }

        [Fact]
        public void RotateRetiresOldOwnerKeepsDevicesAndRecoveryCodeWorksOnce()
        {
            PutSnapshot();
            var client = new CloudSyncClient();
            string device = client.GetOrCreateDeviceToken("phone-1", "Pixel");
            // Rotation puts a new owner token into client.Token and returns a recovery code, which
            // is kept for the second half of the test.
            string recovery = client.RotateOwnerCredential();

            Assert.Equal(401, Status(Owner, "/v1/account"));
            Assert.Equal(200, Status(client.Token, "/v1/account"));
            Assert.Equal(200, Status(device, "/v1/snapshot"));
            // A fresh client reads the rotated token back, so rotation saved it to the config
            // file.
            Assert.Equal(client.Token, new CloudSyncClient().Token);

            File.Delete(ConfigFile); // a new computer: recovery works without cloud sync configured
            var recovered = new CloudSyncClient();
            // Recovery returns the next recovery code; the used code is rejected below while the
            // returned one still works, so each code is good once.
            string renewed = recovered.RecoverOwnerCredential(recovery);
            Assert.Equal(401, Status(client.Token, "/v1/account"));
            Assert.Equal(200, Status(recovered.Token, "/v1/account"));
            // A fresh client sees the test endpoint again, so recovery wrote the configuration
            // back after the file was deleted.
            Assert.Equal(_endpoint, new CloudSyncClient().Endpoint);
            Assert.Contains("恢复码无效", Assert.Throws<InvalidOperationException>(() => recovered.RecoverOwnerCredential(recovery)).Message);
            recovered.RecoverOwnerCredential(renewed);
        }

        [Fact]
        public void RevokedDeviceIsRefusedAndUnlisted()
        {
            var client = new CloudSyncClient();
            string revoked = client.GetOrCreateDeviceToken("phone-a", "Pixel");
            client.GetOrCreateDeviceToken("phone-b", "小米");
            client.RevokeDevice("phone-a");

            Assert.Equal(401, Status(revoked, "/v1/snapshot"));
            // Only the unrevoked device is still listed.
            Assert.Equal(new[] { "phone-b" }, client.GetDevices().Select(device => device.DeviceId));
            Assert.NotEqual(revoked, client.GetOrCreateDeviceToken("phone-a", "Pixel")); // pairing again authorises anew
        }

        [Fact]
        public void ExportHoldsNoDeviceTokenAndDeleteEmptiesSnapshot()
        {
            PutSnapshot();
            var client = new CloudSyncClient();
            string device = client.GetOrCreateDeviceToken("phone-1", "Pixel");

            // The export carries the device id and the stored snapshot's appName, but no device
            // token.
            string export = client.ExportAccountData();
            Assert.Contains("phone-1", export);
            Assert.Contains("Token用量助手", export);
            Assert.DoesNotContain(device, export);
            Assert.Equal(403, Status(device, "/v1/account/export")); // device tokens only read the snapshot

            // After the single PutSnapshot the deletion message reports one history record, and
            // the owner then gets 404 for the snapshot.
            Assert.Contains("1 条历史记录", client.DeleteAccountData());
            Assert.Equal(404, Status(Owner, "/v1/snapshot"));
        }

        [Fact]
        public void CallsWithoutConfigurationSaySo()
        {
            File.Delete(ConfigFile);
            var client = new CloudSyncClient();
            // All seven account and device operations must fail the same way; TrySync is not among
            // them.
            var calls = new Action[] {
                () => client.GetAccountSummary(), () => client.ExportAccountData(), () => client.DeleteAccountData(),
                () => client.RotateOwnerCredential(), () => client.GetDevices(), () => client.RevokeDevice("phone-1"),
                () => client.GetOrCreateDeviceToken("phone-1", "Pixel") };
            foreach (Action call in calls)
                Assert.Equal("云端同步尚未配置", Assert.Throws<InvalidOperationException>(call).Message);
        }

        [Fact]
        public void PhoneSnapshotCarriesDeviceTokenOrOwnerToken()
        {
            var client = new CloudSyncClient();
            int port = TestEnvironment.FreePort();
            using (var mobile = new MobileServer(port))
            {
                // The mobile server gets the owner endpoint and token, plus a provider it calls
                // with a phone's deviceId and deviceName to obtain a device token.
                mobile.SetCloudConfig(client.Endpoint, client.Token);
                mobile.SetCloudDeviceTokenProvider(client.GetOrCreateDeviceToken);
                mobile.Update(new UsageSnapshot { GeneratedAt = DateTime.Now });
                mobile.Start();
                string url = "http://127.0.0.1:" + port + "/api/snapshot?code=" + mobile.PairingCode;

                // With deviceId and deviceName the phone gets a device token that equals a second
                // GetOrCreateDeviceToken call for the same id, so the token is reused rather than
                // issued anew, and the name is registered with the device.
                string device = CloudToken(url + "&deviceId=phone-1&deviceName=Pixel");
                Assert.Equal(client.GetOrCreateDeviceToken("phone-1", "Pixel"), device);
                Assert.Equal("Pixel", client.GetDevices().Single(item => item.DeviceId == "phone-1").Name);
                // Without a deviceId the phone is handed the owner token.
                Assert.Equal(Owner, CloudToken(url));

                // A provider that throws must not fail the request: GetStringAsync throws on an
                // error status, so the call below also proves the snapshot is still answered with
                // success.
                mobile.SetCloudDeviceTokenProvider((id, name) => { throw new InvalidOperationException("offline"); });
                Assert.Null(CloudToken(url + "&deviceId=phone-1")); // live data still served, without a cloud token
            }
        }

        private static string Text(HttpResponseMessage response) { return response.Content.ReadAsStringAsync().Result; }

        private static string CloudToken(string url)
        {
            // Parses the mobile server's JSON answer and returns its cloudToken field, or null
            // when the field is absent.
            var payload = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Http.GetStringAsync(url).Result);
            object token;
            return payload.TryGetValue("cloudToken", out token) ? (string)token : null;
        }
    }
}
