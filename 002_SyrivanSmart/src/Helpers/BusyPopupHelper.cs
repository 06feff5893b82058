using System.Linq;
using System.Threading.Tasks;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Rg.Plugins.Popup.Services;

namespace Syrivan.Smart.Helpers
{
	public static class BusyPopupHelper
	{
		/// <summary>
		/// The busy page never closes on a background click, so ignoreBackgroundClick changes nothing.
		/// </summary>
		public static Task ShowAsync(BusyPopupViewModel viewModel, bool animate = true, bool ignoreBackgroundClick = true)
		{
			var page = new BusyPopupPage(viewModel);
			return PopupNavigation.Instance.PushAsync(page, animate);
		}

		/// <summary>
		/// Returns once the pages are removed, so it always waits for them to be detached.
		/// </summary>
		public static async Task HideAsync(bool animate = true, bool ignoreBackgroundClick = true, bool waitForDetached = true)
		{
			// ToList copies the matches so removal does not change the stack being enumerated;
			// every busy page is removed, none if there are none.
			var pages = PopupNavigation.Instance.PopupStack.Where(x => x is BusyPopupPage).ToList();
			foreach (var page in pages)
				await PopupNavigation.Instance.RemovePageAsync(page, animate);
		}
	}
}
