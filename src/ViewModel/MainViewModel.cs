/*
 * Declares an empty view model that derives from the MVVM Light ViewModelBase.
 */
using GalaSoft.MvvmLight;

namespace VoiceChanger.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
    }
}
