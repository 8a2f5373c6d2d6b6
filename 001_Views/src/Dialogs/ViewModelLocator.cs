using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using SQLBackupMaster.ViewModels;

namespace Dialogs
{
    /// <summary>
    ///     Registers the view models and provides access to them
    /// </summary>
    public sealed class ViewModelLocator
    {
        /// <summary>
        ///     Initializes the locator
        /// </summary>
        public ViewModelLocator()
        {
            // Points CommonServiceLocator at MVVM Light's container before registering, so
            // GetMainViewModel resolves from the same container.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            SimpleIoc.Default.Register<MainViewModel>();
        }

        /// <summary>
        ///     Gets the main view model
        /// </summary>
        public MainViewModel GetMainViewModel()
        {
            // Without a key SimpleIoc returns the same cached instance on every call.
            return ServiceLocator.Current.GetInstance<MainViewModel>();
        }

        /// <summary>
        ///     Cleans up the resources
        /// </summary>
        public static void Cleanup()
        {
        }
    }
}
