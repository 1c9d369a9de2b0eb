using System.Windows;

namespace VoiceChanger.View
{
    /// <summary>
    /// Shown while a voice is exported; the view model closes it.
    /// </summary>
    public partial class Waiting : Window
    {
        public Waiting()
        {
            InitializeComponent();
        }
    }
}
