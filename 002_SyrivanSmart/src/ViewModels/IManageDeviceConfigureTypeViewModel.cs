/*
 * Lets the configure page treat each panel alike: load through a mesh session, validate, save
 * through a session, expose the resulting configurations, undo unsaved edits, and report whether
 * it is loaded or modified.
 */
using Syrivan.BradeFen;
using Syrivan.Smart.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// One configuration panel of the device configure page.
    /// </summary>
    public interface IManageDeviceConfigureTypeViewModel
    {
        bool IsLoaded { get; }
        bool IsModified { get; }

        Task LoadConfiguration(MeshSession meshSession);
        Task<bool> ValidateConfiguration();
        Task SaveConfiguration(MeshSession meshSession);
        IList<DeviceConfiguration> GetConfigurations();
        void UndoAllModifications();
    }
}
