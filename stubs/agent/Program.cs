// Stand-in for the local assessment agent (ensure-assessment-service) and the vendor's ingress server, which
// can't be had here. The agent's HTTP API is served on the named pipe Ensure\Device-Trust-Passport and the
// ingress API on 127.0.0.1; every answer is computed from the state file (ENSURE_AGENT_STATE, else the
// state.json beside this file), read afresh for each request so that a tester can edit it. README.md
// says what its fields mean.
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Ensure.Agent
{
    internal static class Program
    {
        private const int DefaultPolicyId = 1;
        private const int EntraCheckSeconds = 10;

        private static readonly Dictionary<string, string> RemediationTexts = new()
        {
            ["antivirus"] = "Turn on a permitted anti-malware product",
            ["encryption"] = "Turn on full-disk encryption",
            ["firewall"] = "Turn on the firewall",
            ["passphrase"] = "Set a passphrase that meets the requirements",
            ["updates"] = "Install the latest OS updates",
            ["lockscreen"] = "Turn on the lock screen",
            ["remotesoftware"] = "Close or uninstall the remote-access apps",
            ["osversion"] = "Upgrade to a supported OS version",
        };

        // The assessments handed to the ingress, by temporary id.
        private static readonly ConcurrentDictionary<string, JsonNode> Assessments = new();
        private static DateTime? _lastSent;

        // The tenants that /entracheck registered, beside those the state file lists.
        private static readonly ConcurrentDictionary<string, bool> NewlyRegistered = new();

        private static JsonNode State()
        {
            var path = Environment.GetEnvironmentVariable("ENSURE_AGENT_STATE");
            if (string.IsNullOrEmpty(path)) path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "state.json");
            return JsonNode.Parse(File.ReadAllText(path));
        }

        private static void Main()
        {
            var ingress = new TcpListener(IPAddress.Loopback, (int)State()["ingress_port"]);
            ingress.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = ingress.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client.GetStream(), Ingress));
                }
            }) { IsBackground = true }.Start();

            // The next instance waits before a connected one is served: the instances of a name share one listening
            // socket, which closes, resetting any client still queued on it, once none is left.
            NamedPipeServerStream Listen() => new(@"Ensure\Device-Trust-Passport", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
            var listening = Listen();
            while (true)
            {
                listening.WaitForConnection();
                var pipe = listening;
                listening = Listen();
                ThreadPool.QueueUserWorkItem(_ => Serve(pipe, Agent));
            }
        }

        // Reads one HTTP/1.1 request (its body, if any, is not needed) and hands it to the handler.
        private static void Serve(Stream stream, Action<string, string, Stream> handler)
        {
            using (stream)
            {
                try
                {
                    var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true);
                    var request = reader.ReadLine()?.Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    if (request?.Length == 3) handler(request[0], request[1].Split('?')[0], stream);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        }

        private static void Respond(Stream stream, int code, JsonNode body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            WriteHead(stream, code, $"Content-Length: {bytes.Length}\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteHead(Stream stream, int code, string headers = "")
        {
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {(HttpStatusCode)code}\r\nContent-Type: application/json; charset=utf-8\r\n{headers}Connection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
        }

        private static Version Version3(string version) => Version.Parse(string.Join(".", version.Split('.').Take(3)));

        private static JsonNode PolicyById(JsonNode state, int id) => state["policies"].AsArray().FirstOrDefault(p => (int)p["id"] == id);

        private static void Agent(string method, string path, Stream stream)
        {
            var state = State();
            switch (method + " " + path)
            {
                case "GET /info":
                    var version = (string)state["agent_version"];
                    var latest = (string)state["latest_version"];
                    Respond(stream, 200, new JsonObject
                    {
                        ["version"] = version,
                        ["ingress_url"] = $"http://127.0.0.1:{state["ingress_port"]}/",
                        ["has_update"] = Version3(latest) > Version3(version),
                        ["latest_version"] = latest,
                        ["has_sent"] = _lastSent != null,
                        ["last_sent"] = _lastSent ?? default,
                    });
                    break;

                case "GET /":
                case "GET /refresh":
                    var id = Guid.NewGuid().ToString("N");
                    Assessments[id] = state["device"].DeepClone();
                    _lastSent = DateTime.UtcNow;
                    Respond(stream, 200, new JsonObject { ["temporary_id"] = id });
                    break;

                case "GET /entra/tenants":
                    var tenants = new JsonArray();
                    foreach (var tenantId in Registered(state))
                    {
                        var tenant = state["tenants"].AsArray().FirstOrDefault(t => (string)t["id"] == tenantId);
                        var policyId = (int?)tenant?["policy_id"] ?? 0;
                        tenants.Add(new JsonObject
                        {
                            ["id"] = tenantId,
                            ["name"] = (string)tenant?["name"] ?? "",
                            ["policy_id"] = policyId,
                            ["policy_name"] = (string)PolicyById(state, policyId)?["name"] ?? "",
                        });
                    }
                    Respond(stream, 200, new JsonObject { ["tenants"] = tenants });
                    break;

                case "POST /entracheck":
                    EntraCheck(stream);
                    break;

                default:
                    Respond(stream, 404, new JsonObject { ["error"] = "not found" });
                    break;
            }
        }

        private static IEnumerable<string> Registered(JsonNode state) =>
            state["registered"].AsArray().Select(t => (string)t).Concat(NewlyRegistered.Keys).Distinct();

        // Looks once a second for a work account on this device whose tenant the ingress knows and that is not
        // registered yet, and streams a line for each look: 404 while looking, 200 once it registered one,
        // 408 when it gave up.
        private static void EntraCheck(Stream stream)
        {
            // no Content-Length: the body ends when the connection closes
            WriteHead(stream, 200);
            for (var second = 0; ; second++)
            {
                var state = State();
                var known = state["tenants"].AsArray().Select(t => (string)t["id"]);
                var account = state["device"]["work_accounts"]?.AsArray().Select(a => (string)a)
                    .FirstOrDefault(a => known.Contains(a) && !Registered(state).Contains(a));
                if (account != null) NewlyRegistered[account] = true;

                var code = account != null ? 200 : second >= EntraCheckSeconds ? 408 : 404;
                var line = Encoding.UTF8.GetBytes(new JsonObject { ["code"] = code }.ToJsonString() + "\n");
                stream.Write(line, 0, line.Length);
                stream.Flush();
                if (code != 404) return;
                Thread.Sleep(1000);
            }
        }

        private static void Ingress(string method, string path, Stream stream)
        {
            var state = State();
            var parts = path.Trim('/').Split('/');
            if (path == "/updates/latest/windows")
            {
                Respond(stream, 200, new JsonObject { ["url"] = (string)state["download_url"], ["version"] = (string)state["latest_version"] });
                return;
            }

            // /checks/temp/{id} or /checks/temp/{id}/policy/{pid}
            var policyId = DefaultPolicyId;
            if (parts.Length >= 3 && parts[0] == "checks" && parts[1] == "temp" && Assessments.TryGetValue(parts[2], out var device)
                && (parts.Length == 3 || parts.Length == 5 && parts[3] == "policy" && int.TryParse(parts[4], out policyId)))
            {
                var policy = PolicyById(state, policyId);
                if (policy != null)
                {
                    Respond(stream, 200, DeviceStatus(policy, device));
                    return;
                }
            }

            Respond(stream, 404, new JsonObject { ["error"] = "not found" });
        }

        private static JsonObject DeviceStatus(JsonNode policy, JsonNode device)
        {
            var permitted = policy["antivirus"]?.AsArray().Select(p => (string)p).ToList() ?? [];
            var checks = new JsonArray();
            foreach (var name in policy["checks"].AsArray().Select(c => (string)c))
            {
                JsonArray extra = null;
                bool compliant;
                switch (name)
                {
                    case "antivirus":
                        var product = (string)device[name] ?? "";
                        compliant = product != "" && (permitted.Count == 0 || permitted.Contains(product));
                        break;
                    case "remotesoftware":
                        extra = device[name].DeepClone().AsArray();
                        compliant = extra.Count == 0;
                        break;
                    default:
                        compliant = (bool)device[name];
                        break;
                }

                checks.Add(new JsonObject
                {
                    ["name"] = name,
                    ["compliant"] = compliant,
                    ["remediation"] = new JsonObject
                    {
                        ["text"] = RemediationTexts.TryGetValue(name, out var text) ? text : "Fix " + name,
                        ["link"] = "https://www.vendor.example/remediation/" + name,
                        ["help"] = "How do I fix this?",
                    },
                    ["extra"] = extra,
                });
            }

            var failed = checks.Count(c => !(bool)c["compliant"]);
            var status = new JsonObject
            {
                ["message"] = failed == 0
                    ? $"{policy["name"]}: all {checks.Count} checks passed."
                    : $"{policy["name"]}: {failed} of {checks.Count} checks need attention.",
                ["checks"] = checks,
            };
            if (permitted.Count > 0)
            {
                var windows = new JsonObject();
                foreach (var product in permitted) windows[product] = true;
                status["policy"] = new JsonObject { ["antivirus"] = new JsonObject { ["windows"] = windows } };
            }
            return status;
        }
    }
}
