using System.Threading;
using System.Windows;

namespace BravoFen
{
    public partial class App : Application
    {
        /// <summary>
        /// Static, so the mutex stays referenced while the app runs.
        /// </summary>
        private static Mutex? _one;

        protected override void OnStartup(StartupEventArgs e)
        {
            // createdNew is false when another running process already created this named mutex.
            _one = new Mutex(true, "BravoFen.Single", out var createdNew);
            if (!createdNew)
            {
                Shutdown();
                return;
            }
            base.OnStartup(e);
        }
    }
}
