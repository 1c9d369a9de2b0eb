using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using VoiceChanger.ViewModel;

namespace VoiceChanger.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application, and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            // Must run before any GetInstance call; App.Locator and the Main and Voice getters all
            // resolve through this provider.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // SimpleIoc hands out one shared instance per registered type, so every binding and
            // App.Locator.Voice see the same view model.
            SimpleIoc.Default.Register(() => this);
            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<VoiceViewModel>();
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public MainViewModel Main
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        /// <summary>
        /// The recording view model reads SaveFolder from this instance, so a second VoiceViewModel
        /// would not see the folder the user picked.
        /// </summary>
        public VoiceViewModel Voice
        {
            get
            {
                return ServiceLocator.Current.GetInstance<VoiceViewModel>();
            }
        }

        public static void Cleanup()
        {
        }
    }
}
