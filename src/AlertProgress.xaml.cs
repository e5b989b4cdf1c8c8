using System.Windows;

namespace NessusReport
{
    /// <summary>
    /// Progress window shown while a report is built: two lines of text and a bar from 0 to 100.
    /// </summary>
    public partial class AlertProgress : Window
    {
        public AlertProgress()
        {
            InitializeComponent();
        }

        public string Message
        {
            set { TxtMessage.Text = value; }
        }

        public string Message2
        {
            set { TxtMessage2.Text = value; }
        }

        public double ProgressValue
        {
            set { ProgBar.Value = value; }
        }
    }
}
