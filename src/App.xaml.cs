using CommonServiceLocator;
using System.Windows;
using VoiceChanger.ViewModel;

namespace VoiceChanger
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Resolves through the service locator, so it only works after a ViewModelLocator has run
        /// its constructor and set the locator provider.
        /// </summary>
        public static ViewModelLocator Locator => ServiceLocator.Current.GetInstance<ViewModelLocator>();

        /// <summary>
        /// 退出语言
        /// </summary>
        /// <param name="e"></param>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }
    }
}
