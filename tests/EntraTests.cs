using System.Text.Json.Nodes;
using System.Windows.Forms;
using Xunit;

namespace Ensure.Tests
{
    public class EntraTests
    {
        private const string Contoso = "3f2c8a71-5d4e-4b2a-9c1f-0e6d7b8a9c21";

        private static WindowSession SignedInAs(string tenantId, params string[] workAccounts)
        {
            // The variable is process-wide, so each test sets it, and null makes the sign-in
            // cancel.
            Environment.SetEnvironmentVariable("ENSURE_ENTRA_TENANT", tenantId);
            var session = new WindowSession(state => state["device"]["work_accounts"] = new JsonArray(workAccounts.Select(a => (JsonNode)a).ToArray()));
            session.WaitForStatus(WindowSession.SampleStatus);
            return session;
        }

        [Fact]
        public void AddingAnAccountListsAndSelectsItsTenant()
        {
            // Contoso is both the signed-in tenant and an unregistered work account, so
            // /entracheck answers 200.
            using var session = SignedInAs(Contoso, Contoso);

            session.Click("entraBtn");

            session.WaitForStatus("Contoso IT: 2 of 4 checks need attention.");
            Assert.Equal(["Contoso IT"], session.TenantRows());
            Assert.Equal("", session.Text("entraStatusLbl"));
        }

        [Fact]
        public void WithoutANewAccountTheTenantIsNotAdded()
        {
            // No work account: /entracheck answers 404 for seconds 0 to 9 and 408 at second 10.
            using var session = SignedInAs(Contoso);

            session.Click("entraBtn");

            session.WaitForText("entraStatusLbl", "Could not add tenant. Try again.");
            Assert.True(session.Ui(() => session.Find<Button>("entraBtn").Visible));
        }

        [Fact]
        public void CancelledSignInRestoresTheLabel()
        {
            using var session = SignedInAs(null);

            session.Click("entraBtn");

            Assert.Equal("", session.Text("entraStatusLbl"));
            Assert.True(session.Ui(() => session.Find<Button>("entraBtn").Visible && session.Find<LinkLabel>("entraHelpLink").Visible));
        }
    }
}
