using System.Drawing;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Xunit;

namespace Ensure.Tests
{
    public class AgentTests
    {
        [Fact]
        public void WindowStartsTheAgentThroughItsScheduledTask()
        {
            using var session = new WindowSession();

            // The window prefixes the agent's version with "v".
            session.WaitForText("versionLbl", "v2.3.1.0");
            Assert.NotEmpty(WindowSession.Agents());
            session.WaitForStatus(WindowSession.SampleStatus);
        }

        [Fact]
        public void AgentInfoShowsTheVersionAndNoUpdateWhenCurrent()
        {
            // The agent compares only the first three version parts, so the trailing .17 doesn't
            // count towards an update.
            using var session = new WindowSession(state => state["agent_version"] = "3.0.2.17");

            session.WaitForText("versionLbl", "v3.0.2.17");
            session.WaitForStatus(WindowSession.SampleStatus);
            Assert.Equal("", session.Text("updateLbl"));
        }

        [Fact]
        public void UpdateCheckShowsANewerVersion()
        {
            // Parts compare as numbers: 2.3.10 is newer than 2.3.1.
            using var session = new WindowSession(state => state["latest_version"] = "2.3.10.0");

            session.WaitForText("updateLbl", "Update to latest version");
            session.WaitForStatus(WindowSession.SampleStatus);
        }

        [Fact]
        public void DefaultPolicyStatusListsTheChecks()
        {
            using var session = new WindowSession();

            session.WaitForStatus(WindowSession.SampleStatus);
            Assert.Equal("Action required", session.Text("statusTitleLbl"));
            Assert.Equal(
                ["Anti-Malware:", "Encryption:", "Firewall:", "Passphrase:", "OS Updates:", "Lockscreen:", "No Remote Access:", "OS Version:"],
                session.MainPanel<Label>().Where(l => l.Text.EndsWith(":")).Select(l => session.Ui(() => l.Text)));
            var images = session.MainPanel<PictureBox>();
            // Eight distinct tops: each check's icon sits on a row of its own.
            Assert.Equal(8, images.Select(image => session.Ui(() => image.Top)).Distinct().Count());
            var links = session.MainPanel<LinkLabel>();
            // The sample state fails just encryption and remote software, the two values
            // RecheckShowsTheChangedState sets right.
            Assert.Equal(2, links.Length);
            Assert.All(links, link => Assert.Equal("How do I fix this?", session.Ui(() => link.Text)));
        }

        [Fact]
        public void AFailedFirstStatusFetchLeavesRecheckToTheUser()
        {
            // The ingress stand-in drops a request whose device lacks a check's value.
            using var session = new WindowSession(state => state["device"]["firewall"] = null);

            session.Answer("Communication Error", DialogResult.OK);

            session.WaitForRecheck();
            // The agent rereads its state file for each request, so the edit counts without a
            // restart.
            session.EditState(state => state["device"]["firewall"] = true);
            session.Click("recheckBtn");
            session.WaitForStatus(WindowSession.SampleStatus);
        }

        [Fact]
        public void RecheckTellsOfAnAgentAnswerThatIsNotJson()
        {
            using var session = new WindowSession();
            session.WaitForStatus(WindowSession.SampleStatus);
            // The agent has to go so that this thread's pipe instance is the one the window
            // reaches.
            WindowSession.StopAgent();
            new Thread(() =>
            {
                using var pipe = new NamedPipeServerStream(@"Ensure\Device-Trust-Passport");
                pipe.WaitForConnection();
                var reader = new StreamReader(pipe);
                // Reads up to the blank line that ends the request head.
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                // Content-Length 12 is the byte count of "service busy", so the whole non-JSON
                // body is read.
                var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 12\r\nConnection: close\r\n\r\nservice busy");
                pipe.Write(answer, 0, answer.Length);
            }) { IsBackground = true }.Start();

            session.Click("recheckBtn");

            session.Answer("Error communicating with agent", DialogResult.OK);
            session.WaitForRecheck();
        }

        [Fact]
        public void RecheckShowsTheChangedState()
        {
            using var session = new WindowSession();
            session.WaitForStatus(WindowSession.SampleStatus);

            session.EditState(state =>
            {
                state["device"]["encryption"] = true;
                state["device"]["remotesoftware"] = new JsonArray();
            });
            session.Click("recheckBtn");

            session.WaitForStatus("Default: all 8 checks passed.");
            Assert.Equal("PosturePass is active", session.Text("statusTitleLbl"));
            Assert.Empty(session.MainPanel<LinkLabel>());
        }

        /// <summary>
        /// The agent lists tenants in this order, so Contoso IT comes first and its policy applies
        /// on start.
        /// </summary>
        private static void RegisterBoth(JsonNode state) =>
            state["registered"] = new JsonArray("3f2c8a71-5d4e-4b2a-9c1f-0e6d7b8a9c21", "a81b5e02-7c39-4f6d-8e2b-1d4c6f9a0b37");

        private static Color RowColor(WindowSession session, int index) =>
            session.Ui(() => session.Find<FlowLayoutPanel>("tenantList").Controls[index].BackColor);

        [Fact]
        public void TenantsAreListedAndTheFirstPolicyApplies()
        {
            using var session = new WindowSession(RegisterBoth);

            session.WaitForStatus("Contoso IT: 2 of 4 checks need attention.");
            Assert.Equal(["Contoso IT", "Fabrikam Schools"], session.TenantRows());
            // The selected tenant's row alone has a background colour.
            Assert.NotEqual(Color.Transparent, RowColor(session, 0));
            Assert.Equal(Color.Transparent, RowColor(session, 1));
        }

        [Fact]
        public void TheFirstTenantsFailedStatusIsAskedAboutOnTheWindowsThread()
        {
            using var session = new WindowSession(state =>
            {
                RegisterBoth(state);
                state["tenants"][0]["policy_id"] = 99; // a policy that the ingress doesn't know
            });

            // With no policy 99 the ingress answers 404 for the first tenant.
            Assert.True(session.Answer("Error communicating with server", DialogResult.Cancel));
            session.WaitForRecheck();
        }

        [Fact]
        public void SelectingAnotherTenantAppliesItsPolicy()
        {
            using var session = new WindowSession(RegisterBoth);
            session.WaitForStatus("Contoso IT: 2 of 4 checks need attention.");

            session.Click(session.Ui(() => session.Find<FlowLayoutPanel>("tenantList").Controls[1]));

            session.WaitForStatus("Fabrikam Schools: all 3 checks passed.");
            Assert.Equal("PosturePass is active", session.Text("statusTitleLbl"));
            Assert.Equal(Color.Transparent, RowColor(session, 0));
            Assert.NotEqual(Color.Transparent, RowColor(session, 1));
        }
    }
}
