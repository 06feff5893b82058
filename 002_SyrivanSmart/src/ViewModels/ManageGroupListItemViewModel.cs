/*
 * Wraps one stored group for display in the group list. It reads the name, the icon resource path
 * and a localized configuration or control label from the entity on every get, so each shows
 * whatever the entity holds when it is bound.
 */
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Crashes;
using System.Text;
using Syrivan.Smart.Views;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageGroupListItemViewModel : ViewModelBase
    {
        public ZdbGroup DbModel { get; }
        public string Name => DbModel.Name;
        public string Icon => IconHelper.GetPlaceIconResourcePath(DbModel.Icon);
        public string ClassName => DbModel.IsConfigurationGroup ? Translator.GetString("ClassNameConfiguration") : Translator.GetString("ClassNameControl");

        public ManageGroupListItemViewModel(ZdbGroup dbModel)
        {
            DbModel = dbModel;
        }
    }
}
