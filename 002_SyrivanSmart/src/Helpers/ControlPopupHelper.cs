/*
 * Shows a control popup behind a temporary loading indicator and returns the boolean result
 * produced by its view model.
 */
using System.Threading.Tasks;
using Syrivan.Smart.Localization;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Rg.Plugins.Popup.Services;

namespace Syrivan.Smart.Helpers
{
	public static class ControlPopupHelper
	{
		/// <summary>
		/// The control page always shows the time, so showTime changes nothing.
		/// </summary>
		public static async Task<bool> ShowAsync(ControlPopupViewModel viewModel, bool animate = true, bool showTime = true)
		{
			var busyPopup = new BusyPopupPage(new BusyPopupViewModel(Translator.GetString("StatusMessageLoading")));
			// The busy page goes up first, without animation, so its loading message covers
			// building and pushing the control page.
			await PopupNavigation.Instance.PushAsync(busyPopup, false);

			var page = new ControlPopupPage(viewModel);
			await PopupNavigation.Instance.PushAsync(page, animate);

			// Removed only after the control page push finishes, so the indicator stays until the
			// control page is on the stack.
			await PopupNavigation.Instance.RemovePageAsync(busyPopup, false);

			return await viewModel.Task;
		}
	}
}
