/*
 * Gates the manage screen behind the active zone's manager password. OnAppearing locks the screen
 * to portrait, passes the active zone to MeshService.SetPersistentZone, and then runs
 * SignInCommand. Sign-in succeeds at once when the zone has no password hash. Otherwise it uses
 * the password cached on App, or prompts for one, and checks it against the hash. A correct
 * password is cached for later visits, and a wrong one clears the cache. OnDisappearing undoes the
 * orientation lock.
 */
using System.Threading.Tasks;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;
using Xamarin.Forms;
using Plugin.DeviceOrientation.Abstractions;
using Syrivan.Smart.Helpers;

namespace Syrivan.Smart.ViewModels
{
    public class ManageViewModel : ViewModelBase
    {
        MeshService MeshService => App.GetMeshService();

        ZdbZone ActiveZone => App.GetActiveZone();

        bool isAuthenticated;
        public bool IsAuthenticated
        {
            get { return isAuthenticated; }
            set
            {
                SetProperty(ref isAuthenticated, value);
                // IsNotAuthenticated is derived from the same field, so its change is raised by
                // hand after every set.
                OnPropertyChanged(nameof(IsNotAuthenticated));
            }
        }
        public bool IsNotAuthenticated => !isAuthenticated;

        public async Task OnAppearing()
        {
            DeviceOrientationHelper.LockOrientation(DeviceOrientations.Portrait);

            await MeshService.SetPersistentZone(ActiveZone);

            // Runs sign-in each time the page appears, so a cleared cache leads to a new prompt.
            SignInCommand.Execute(null);
        }

        public void OnDisappearing()
        {
            DeviceOrientationHelper.UnlockOrientation();
        }

        /// <summary>
        /// Guards SignInCommand. If TryEnter fails, the command returns at once. The finally calls
        /// Leave on every path, including the cancel path.
        /// </summary>
        SingleTapEnforcer signInSingleTap = new SingleTapEnforcer();
        public Command SignInCommand
        {
            get
            {
                // A new Command is built on each read of the property; the state that matters
                // lives in the fields.
                return new Command(async () =>
                {
                    if (!signInSingleTap.TryEnter()) return;
                    try
                    {
                        // A null or empty hash means no manager password is set, so control goes
                        // straight to IsAuthenticated = true.
                        if (!string.IsNullOrEmpty(ActiveZone.ManagerPasswordHash))
                        {
                            var globalManagerPassword = App.GetCurrent().ActiveZoneManagerPassword;
                            string password;
                            // An empty cached password leads to a prompt. A TaskCanceledException
                            // from the prompt is swallowed by the catch below, and IsAuthenticated
                            // is left unchanged.
                            if (string.IsNullOrEmpty(globalManagerPassword))
                            {
                                password = await PasswordInputPopupHelper.ShowSingleAsync(Translator.GetString("DialogTitleInputPassword"), Translator.GetString("DialogMessageInputManagerPasswordToSignIn"), Translator.GetString("ButtonSignIn"));
                            }
                            else
                            {
                                password = globalManagerPassword;
                            }

                            // On failure the cached password is cleared. A bad cached password
                            // therefore cannot keep failing without the user being asked again.
                            if (!PasswordHashService.Verify(password, ActiveZone.ManagerPasswordHash))
                            {
                                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageIncorrectPassword"));
                                App.GetCurrent().ActiveZoneManagerPassword = null;
                                return;
                            }
                            App.GetCurrent().ActiveZoneManagerPassword = password;
                        }

                        IsAuthenticated = true;
                    }
                    catch (TaskCanceledException) { }
                    finally { signInSingleTap.Leave(); }
                });
            }
        }
    }
}
