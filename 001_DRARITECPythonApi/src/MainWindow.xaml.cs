/*
 * Code-behind for the main WPF window; its constructor only loads the layout defined in XAML.
 */
namespace DRARITEC.PythonApi {
    using System.Windows;
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : Window {
        public MainWindow() {
            InitializeComponent();
        }
    }
}
