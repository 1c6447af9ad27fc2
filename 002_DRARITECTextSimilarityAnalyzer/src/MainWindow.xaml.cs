/*
 * Code-behind for the main WPF window; its constructor only loads the XAML layout.
 */
namespace DRARITEC.TextSimilarityAnalyzer {
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window {
        public MainWindow() {
            InitializeComponent();
        }
    }
}
