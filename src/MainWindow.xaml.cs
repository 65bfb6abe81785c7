/*
 * Code-behind for the shell window, which only loads its XAML layout.
 */
using System.Windows;

namespace Setup
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
