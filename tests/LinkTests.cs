using System.Drawing;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Xunit;

namespace Ensure.Tests
{
    public class LinkTests
    {
        [Fact]
        public void HelpLinkOpensTheRemediationAndTurnsRecheckGreen()
        {
            using var session = new WindowSession(state =>
            {
                state["device"]["encryption"] = true;
                state["device"]["remotesoftware"] = new JsonArray();
                state["device"]["firewall"] = false;
            });
            // Only the firewall fails, so the window shows a single help link.
            session.WaitForStatus("Default: 1 of 8 checks need attention.");

            session.ClickLink(session.MainPanel<LinkLabel>().Single());

            // The remediation link from the ingress is opened through explorer.
            session.WaitForOpened("explorer https://www.vendor.example/remediation/firewall");
            Assert.Equal(Color.Green, session.Ui(() => session.Find<Button>("recheckBtn").BackColor));
        }

        [Fact]
        public void EncryptionLinkOpensTheBitLockerControlPanel()
        {
            using var session = new WindowSession();
            session.WaitForStatus(WindowSession.SampleStatus);

            // The first link belongs to encryption, the first failing check in the sample state.
            session.ClickLink(session.MainPanel<LinkLabel>().First());

            session.WaitForOpened("control.exe /name Microsoft.BitLockerDriveEncryption");
        }

        [Fact]
        public void UpdateAndHelpLinksOpenTheirPages()
        {
            using var session = new WindowSession();
            session.WaitForStatus(WindowSession.SampleStatus);

            session.ClickLink(session.Find<LinkLabel>("updateLbl"));
            session.ClickLink(session.Find<LinkLabel>("entraHelpLink"));

            session.WaitForOpened("explorer https://www.vendor.example/download-clients/");
            session.WaitForOpened("explorer https://www.vendor.example/add-entra-tenant");
        }
    }
}
