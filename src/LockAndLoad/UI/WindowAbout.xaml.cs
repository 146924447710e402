/*
 * Fills the About window's program name from the resources after loading its layout.
 */
using System.Windows;

namespace LockAndLoad
{
    /// <summary>
    /// Interaction logic for WindowAbout.xaml
    /// </summary>
    public partial class WindowAbout : Window
    {
        public WindowAbout()
        {
            InitializeComponent();
            this.ProgramNameText.Text = Properties.Resources.ProgramName;
        }
    }
}
