/*
 * Keeps the group list's multi-selection in step with the view model, which raises requests to
 * clear or add selected items that the page applies to the list view. Main-page gestures are
 * disabled while the page is shown and restored when it leaves. Apply passes the current selection
 * to the view model's apply command.
 */
using Syrivan.Smart.Localization;
using Syrivan.Smart.ViewModels;
using System;
using System.Linq;
using Syncfusion.ListView.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ManageDeviceGroupListPage : ContentPage
	{
		public ManageDeviceGroupListViewModel ViewModel => BindingContext as ManageDeviceGroupListViewModel;
		
		public ManageDeviceGroupListPage ()
		{
			InitializeComponent ();

			// ViewModel is read from BindingContext, so this relies on InitializeComponent having
			// set a ManageDeviceGroupListViewModel; otherwise ViewModel is null and this throws.
			ViewModel.SelectClearRequested += ViewModel_SelectClearRequested;
			ViewModel.SelectAddRequested += ViewModel_SelectAddRequested;
		}

		private void ViewModel_SelectClearRequested(object sender, EventArgs e)
		{
			GroupListView.SelectedItems.Clear();
		}

		private void ViewModel_SelectAddRequested(object sender, ManageDeviceGroupListItemViewModel e)
		{
			GroupListView.SelectedItems.Add(e);
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			App.GetMainPage().IsGestureEnabled = false;
			ViewModel.OnAppearing();
		}

		protected override void OnDisappearing()
		{
			App.GetMainPage().IsGestureEnabled = true;
			base.OnDisappearing();
		}

		void OnCloseRequested(object sender, EventArgs e)
		{
			Navigation.PopAsync();
		}
		
		void TbApply_Clicked(object sender, EventArgs e)
		{
			// The sequence is lazy, so it is read only when the command enumerates it; any item of
			// another type becomes null.
			var selectItems = GroupListView.SelectedItems.Select(x => x as ManageDeviceGroupListItemViewModel);

			ViewModel.ApplyCommand.Execute(selectItems);
		}
	}
}
