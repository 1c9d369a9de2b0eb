using System.Windows;

namespace VoiceChanger.View
{
    /// <summary>
    /// Shows one message; OK closes it.
    /// </summary>
    public partial class Remind : Window
    {
        public Remind(string text)
        {
            InitializeComponent();
            RemindText.Text = text;
        }
    }
}
