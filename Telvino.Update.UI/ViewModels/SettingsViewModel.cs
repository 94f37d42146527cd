using Prism.Commands;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Telvino.Update.Activation;
using Telvino.Update.UI.Data;

namespace Telvino.Update.UI.ViewModels
{
    /// <summary>
    /// The region the user works in, from the regions the server lists; the unit system follows
    /// from it. Saving another region drops the library and hanger state built for the old one.
    /// </summary>
    public class SettingsViewModel : BindableBase
    {
        private string _selectedRegion = Authorization.CurrentRegion;
        private DelegateCommand<IClosable> _saveCommand;

        /// <summary>
        /// Empty while the server's region list could not be read.
        /// </summary>
        public List<string> Regions { get; } = Authorization.Regions?.Select(r => (string)r.name).ToList() ?? new List<string>();

        public string SelectedRegion
        {
            get => _selectedRegion;
            set => SetProperty(ref _selectedRegion, value);
        }

        public string CurrentUnitSystem => Authorization.CurrentUnitSystem;

        public ICommand Save => _saveCommand ??= new DelegateCommand<IClosable>(ExecuteSaveCommand);

        private void ExecuteSaveCommand(IClosable window)
        {
            if (SelectedRegion != Authorization.CurrentRegion)
            {
                Authorization.CurrentRegion = SelectedRegion;
                DataSource.FullApplicationStateReset();
                DataSource.HangerConfiguratorStateReset();
            }

            window?.Close();
        }
    }
}
