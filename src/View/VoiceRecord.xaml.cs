using System.Windows;
using VoiceChanger.ViewModel;

namespace VoiceChanger.View
{
    /// <summary>
    /// Records from a capture device into a new WAV file in the save folder.
    /// </summary>
    public partial class VoiceRecord : Window
    {
        private readonly VoiceRecordViewModel viewModel = new VoiceRecordViewModel();

        public VoiceRecord()
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// The recorded file's name in the save folder, set when the recording is confirmed; null
        /// when nothing was recorded.
        /// </summary>
        public string FileName { get; private set; }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            viewModel.CancelCommand.Execute(null);
            DialogResult = false;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ConfirmCommand.Execute(null);
            FileName = viewModel.captureDeviceFileName;
            // With nothing recorded there is no file to play or save.
            DialogResult = FileName != null;
        }
    }
}
