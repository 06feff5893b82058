/*
 * Shows a popup gallery of SVG icons for places or devices and returns the tapped icon's name
 * through an awaitable task. OnAppearing locks the orientation and adds one tappable image per
 * icon. A tap completes the task and removes the popup. OnDisappearing cancels the task if no icon
 * was picked, then unlocks the orientation. IconType must be set to Place or Device before the
 * page appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Plugin.DeviceOrientation;
using Plugin.DeviceOrientation.Abstractions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IconPickerPopupPage : PopupPage
    {
        /// <summary>
        /// Created once in the constructor, so each page instance produces at most one outcome.
        /// </summary>
        TaskCompletionSource<string> pickTcs;

        SingleTapEnforcer iconSingleTap = new SingleTapEnforcer();

        public IconType IconType { get; set; }

        /// <summary>
        /// Callers await this; it finishes with the picked icon's name, or as canceled if the popup
        /// closes without a pick.
        /// </summary>
        public Task<string> Task => pickTcs.Task;

        public IconPickerPopupPage()
        {
            InitializeComponent();

            pickTcs = new TaskCompletionSource<string>();
        }

        class IconModel
        {
            public string Name { get; set; }
            public string ResourcePath { get; set; }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            DeviceOrientationHelper.LockOrientation();

            IEnumerable<IconModel> icons;

            switch (IconType)
            {
                case IconType.Place:
                    icons = IconHelper.GetPlaceIcons().Select(x => new IconModel() { Name = x, ResourcePath = IconHelper.GetPlaceIconResourcePath(x) });
                    break;
                case IconType.Device:
                    icons = IconHelper.GetDeviceIcons().Select(x => new IconModel() { Name = x, ResourcePath = IconHelper.GetDeviceIconResourcePath(x) });
                    break;
                default:
                    // Any IconType other than Place or Device fails here, before any image is
                    // added.
                    throw new Exception("Invalid icon type set for IconPickerPopupPage.");
            }

            // The Select above is deferred, so the IconHelper resource-path lookups run during
            // this loop.
            foreach (var icon in icons)
            {
                var image = new FFImageLoading.Svg.Forms.SvgCachedImage
                {
                    Source = icon.ResourcePath,
                    WidthRequest = 50,
                    HeightRequest = 50,
                    Margin = new Thickness(10)
                };

                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += async (sender, e) => {
                    // Taps that TryEnter turns away return at once and do not touch the task or
                    // the navigation.
                    if (!iconSingleTap.TryEnter())
                        return;

                    // Completing the task before removing the page means OnDisappearing sees it as
                    // done and does not cancel it.
                    pickTcs.TrySetResult(icon.Name);
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(this);
                };
                image.GestureRecognizers.Add(tapGestureRecognizer);

                IconGallery.Children.Add(image);

            }
        }

        protected override void OnDisappearing()
        {
            if (!pickTcs.Task.IsCompleted) // Task was canceled by closing the dialog
                pickTcs.SetCanceled();

            DeviceOrientationHelper.UnlockOrientation();

            base.OnDisappearing();
        }
    }
}
