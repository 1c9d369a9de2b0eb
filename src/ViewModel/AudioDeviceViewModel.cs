using GalaSoft.MvvmLight;
using NAudio.CoreAudioApi;

namespace VoiceChanger.ViewModel
{
    public class AudioDeviceViewModel : ViewModelBase
    {
        private string description;
        /// <summary>
        /// Number of the waveIn device that the capture device matched, used as DeviceNumber when
        /// recording starts.
        /// </summary>
        public int Index { get; set; }
        public string Description
        {
            get => description;
            set
            {
                description = value;
                RaisePropertyChanged(() => Description);
            }
        }
        /// <summary>
        /// Null for the placeholder entry shown when no capture device is found.
        /// </summary>
        public MMDevice ThisDevice { get; set; }

        public AudioDeviceViewModel()
        {
        }
    }
}
