// A small stand-in for Token用量助手's cloud backend. The real backend is a separate deployment, not in this
// repo; this one serves the same routes CloudSyncClient calls, on 127.0.0.1 only, with all state in memory.
// Tokens: the owner token may do everything; a device token may only read GET /v1/snapshot; a recovery code
// (issued by rotate/recover) works once. Rotating or recovering replaces the owner token; device tokens stay.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CloudServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 8787;
            string token = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--token") token = args[i + 1];
            }
            if (string.IsNullOrEmpty(token)) { Console.Error.WriteLine("usage: CloudServer.exe --port PORT --token OWNER_TOKEN"); Environment.Exit(2); }
            new CloudBackend(port, token);
            Console.WriteLine("CloudServer listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public sealed class CloudBackend : IDisposable
    {
        private sealed class Device { public string Id, Name, CreatedAt, Token; }

        private sealed class Refused : Exception
        {
            public readonly int Status;
            public Refused(int status, string message) : base(message) { Status = status; }
        }

        private readonly object _gate = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();
        private readonly List<object> _history = new List<object>();
        private readonly string _createdAt = Now();
        private string _ownerToken, _recoveryCode, _lastSyncAt;
        private object _snapshot;

        // Starts listening on http://127.0.0.1:port/ with the given first owner token.
        public CloudBackend(int port, string ownerToken)
        {
            _ownerToken = ownerToken;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "CloudServer" }.Start();
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch (ObjectDisposedException) { }
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            // The phone page reads GET /v1/snapshot from another origin when the computer can't be reached.
            context.Response.AddHeader("Access-Control-Allow-Origin", "*");
            context.Response.AddHeader("Access-Control-Allow-Headers", "Authorization");
            if (request.HttpMethod == "OPTIONS") { context.Response.StatusCode = 204; context.Response.Close(); return; }
            int status = 200;
            object result;
            try
            {
                string body;
                using (var reader = new System.IO.StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                string auth = request.Headers["Authorization"] ?? "";
                string token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : null;
                var values = body.Trim().Length == 0 ? new Dictionary<string, object>() : _json.DeserializeObject(body) as Dictionary<string, object>;
                if (values == null) throw new Refused(400, "请求内容不是 JSON 对象");
                lock (_gate) result = Route(request.HttpMethod, request.Url.AbsolutePath, token, values);
            }
            catch (Refused refused) { status = refused.Status; result = Error(refused.Message); }
            catch (ArgumentException) { status = 400; result = Error("请求内容不是有效的 JSON"); }
            byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(result));
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        private object Route(string method, string path, string token, Dictionary<string, object> body)
        {
            if (method == "POST" && path == "/v1/owner/recover")
            {
                if (_recoveryCode == null || Text(body, "recoveryCode") != _recoveryCode) throw new Refused(403, "恢复码无效或已使用");
                return NewOwner();
            }
            bool owner = token != null && token == _ownerToken;
            bool device = !owner && token != null && _devices.Values.Any(item => item.Token == token);
            if (!owner && !device) throw new Refused(401, "凭据无效或已失效");
            if (method == "GET" && path == "/v1/snapshot")
            {
                if (_snapshot == null) throw new Refused(404, "云端暂无统计快照");
                return _snapshot;
            }
            if (!owner) throw new Refused(403, "设备凭据只能读取统计快照");
            switch (method + " " + path)
            {
                case "PUT /v1/snapshot":
                    _snapshot = body;
                    _lastSyncAt = Now();
                    _history.Add(new Dictionary<string, object> { { "receivedAt", _lastSyncAt }, { "snapshot", body } });
                    if (_history.Count > 500) _history.RemoveAt(0);
                    return new Dictionary<string, object> { { "ok", true } };
                case "GET /v1/account":
                    return new Dictionary<string, object> {
                        { "createdAt", _createdAt }, { "lastSyncAt", _lastSyncAt }, { "snapshotCount", _history.Count }, { "deviceCount", _devices.Count } };
                case "GET /v1/account/export":
                    return new Dictionary<string, object> {
                        { "createdAt", _createdAt }, { "lastSyncAt", _lastSyncAt }, { "snapshot", _snapshot }, { "history", _history }, { "devices", Devices() } };
                case "DELETE /v1/account/data":
                    int deleted = _history.Count;
                    _snapshot = null;
                    _history.Clear();
                    return new Dictionary<string, object> { { "deleted", deleted } };
                case "POST /v1/owner/rotate":
                    return NewOwner();
                case "GET /v1/devices":
                    return Devices();
                case "POST /v1/devices":
                    string id = Text(body, "deviceId");
                    if (id.Length == 0) throw new Refused(400, "缺少 deviceId");
                    Device known;
                    if (!_devices.TryGetValue(id, out known))
                        _devices[id] = known = new Device { Id = id, Name = Text(body, "name"), CreatedAt = Now(), Token = Secret("dev_") };
                    return new Dictionary<string, object> { { "deviceId", id }, { "token", known.Token } };
            }
            if (method == "DELETE" && path.StartsWith("/v1/devices/", StringComparison.Ordinal))
            {
                string id = Uri.UnescapeDataString(path.Substring("/v1/devices/".Length));
                if (!_devices.Remove(id)) throw new Refused(404, "设备不存在");
                return new Dictionary<string, object> { { "revoked", id } };
            }
            throw new Refused(404, "没有这个接口：" + method + " " + path);
        }

        private Dictionary<string, object> NewOwner()
        {
            _ownerToken = Secret("own_");
            _recoveryCode = Secret("rec_");
            return new Dictionary<string, object> { { "token", _ownerToken }, { "recoveryCode", _recoveryCode } };
        }

        private object[] Devices()
        {
            return _devices.Values.Select(device => (object)new Dictionary<string, object> {
                { "deviceId", device.Id }, { "name", device.Name }, { "createdAt", device.CreatedAt } }).ToArray();
        }

        private static Dictionary<string, object> Error(string message)
        {
            return new Dictionary<string, object> { { "error", message } };
        }

        private static string Text(Dictionary<string, object> map, string key)
        {
            object value;
            return map.TryGetValue(key, out value) && value != null ? value.ToString() : "";
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("o");
        }

        private static string Secret(string prefix)
        {
            byte[] bytes = new byte[24];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return prefix + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
