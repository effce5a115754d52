using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ensure.Tests
{
    /// <summary>
    /// Starts the program as a user does (Program.Main on a UI thread of its own) and reaches its window's
    /// controls by name.
    /// </summary>
    public sealed class WindowSession : IDisposable
    {
        public readonly Thread UiThread;
        public readonly Form Window;

        public WindowSession()
        {
            UiThread = new Thread(Program.Main);
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.Start();
            WaitFor(() => Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated, "the window");
            Window = Application.OpenForms[0];
        }

        public T Ui<T>(Func<T> read) => (T)Window.Invoke(read);

        public T Find<T>(string name) where T : Control => Ui(() => (T)Window.Controls.Find(name, true).Single());

        public void Click(string name) => Ui(() => { Find<Button>(name).PerformClick(); return true; });

        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until) throw new TimeoutException("waited in vain for " + what);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            if (UiThread.IsAlive) Window.BeginInvoke(new Action(Application.Exit));
            UiThread.Join(TimeSpan.FromSeconds(30));
        }
    }
}
