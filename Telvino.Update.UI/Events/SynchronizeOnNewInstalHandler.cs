/*
 * Keeps a per-user registry flag that records whether the one-time family synchronization after a
 * new install has run. The flag is read and written under HKEY_CURRENT_USER, and errors are logged
 * rather than thrown. HandleInitialization checks the flag, activation and three static busy
 * indicators before it asks the reorganize page model to synchronize.
 */
using System;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Microsoft.Win32;
using Telvino.Update.Activation;
using Telvino.Update.UI.ViewModels;

namespace Telvino.Update.UI.Events
{
    public class SynchronizeOnNewInstalHandler
    {
        private const string synchronizedOnNewInstalRegistryPath = @"Software\NorsaVan LLC\Telvino Toolbar";
        private const string synchronizedOnNewInstalRegistryKey = "SynchronizedOnNewInstal2025";

        public bool SynchronizedOnNewInstal
        {
            get => GetSynchronizedOnNewInstal();
            set => SetSynchronizedOnNewInstal(value);
        }

        private bool GetSynchronizedOnNewInstal()
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(synchronizedOnNewInstalRegistryPath))
                {
                    var value = key?.GetValue(synchronizedOnNewInstalRegistryKey);
                    // A missing key or value reads as true, so synchronization stays skipped until
                    // a 0 has been stored.
                    if (value == null) return true;
                    return (int)value == 1;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and read as true, which also suppresses synchronization;
                // this includes a stored value that is not an int.
                Logger.LogException(ex);
                return true;
            }
        }

        private void SetSynchronizedOnNewInstal(bool value)
        {
            try
            {
                // CreateSubKey opens the key, or creates it if it is absent, so the first write
                // works on a profile that has no key yet.
                using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(synchronizedOnNewInstalRegistryPath))
                {
                    var val = key?.GetValue(synchronizedOnNewInstalRegistryKey);
                    // Skips the write when the stored value already matches; for example, a stored
                    // 1 with value true returns without writing.
                    if (val != null && ((int)val == 1) == value)
                    {
                        return;
                    }
                    key?.SetValue(synchronizedOnNewInstalRegistryKey, value ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public void HandleInitialization()
        {
            if(SynchronizedOnNewInstal) return;

            // Blocks the calling thread until the activation check finishes, and takes the first
            // tuple item as the activation flag.
            var isActivated = Authorization.GetInstance().VerifyActivation(false).Result.Item1;

            var isLoading =
                FamilyLoadingViewModel.IsLoading ||
                LibraryManagerViewModel.IsSynchronizing ||
                ReorganizeFamiliesPageModel.IsSynchronizing;

            if (isActivated && !isLoading && ReorganizeFamiliesPageModel.Instance != null)
            {
                ReorganizeFamiliesPageModel.Instance.SynchronizeFamilies(true);
                SynchronizedOnNewInstal = true;
            }
            else
            {
                // Storing false when any condition is unmet keeps the sync pending for a later
                // call.
                SynchronizedOnNewInstal = false;
            }
        }
    }
}
