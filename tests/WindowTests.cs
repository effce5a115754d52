/*
 * Each test starts the program through a WindowSession on the sample agent state and disposes it
 * with using, which waits for the program to end. The tests check the window's labels, the message
 * shown when the agent executable is missing, and that the close button ends the program.
 */
using System.Windows.Forms;
using Xunit;

namespace Ensure.Tests
{
    public class WindowTests
    {
        [Fact]
        public void ProgramOpensThePosturePassWindow()
        {
            using var session = new WindowSession();
            session.WaitForStatus(WindowSession.SampleStatus);

            Assert.Equal("PosturePass", session.Ui(() => session.Window.Text));
            Assert.Equal("Recheck", session.Ui(() => session.Find<Button>("recheckBtn").Text));
            Assert.Equal("Add work/school account", session.Ui(() => session.Find<Button>("entraBtn").Text));
            Assert.Equal(Environment.MachineName, session.Ui(() => session.Find<Label>("hostnameLbl").Text));
        }

        [Fact]
        public void WithoutTheAgentTheWindowSaysSoAndEnds()
        {
            var agent = Path.Combine(WindowSession.Stubs, "agent", "bin", "ensure-assessment-service.exe");
            // Moving the agent executable aside leaves the session without an agent to start; the
            // finally block puts it back even if the test fails, so later tests still find it.
            File.Move(agent, agent + ".moved");
            try
            {
                using var session = new WindowSession();

                // The program only ends once this box is answered.
                session.Answer("Service not running", DialogResult.OK);

                Assert.True(session.Ended.Wait(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                File.Move(agent + ".moved", agent);
            }
        }

        [Fact]
        public void CloseButtonEndsTheProgram()
        {
            using var session = new WindowSession();
            session.WaitForStatus(WindowSession.SampleStatus);

            session.Click("closeBtn");

            Assert.True(session.Ended.Wait(TimeSpan.FromSeconds(30)));
        }
    }
}
