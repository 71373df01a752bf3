/*
 * Declares the WPF application class; its constructor adds no setup of its own.
 */
namespace IxsaTra {
    using System.Windows;

    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {

        public App() {
        }
    }
}
