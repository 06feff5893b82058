/*
 * Builds the landscape-split menu in code, bound to a new MainViewModel.
 */
using FFImageLoading.Svg.Forms;
using Syrivan.Smart.Localization;
using System;
using Xamarin.Forms;

namespace Syrivan.Smart.Views
{
    public partial class MainPage : Controls.AdvancedMasterDetailPage
    {
        /// <summary>
        /// Styles are added to Resources first because menu items look them up by key.
        /// </summary>
        private void InitializeComponent()
        {
            var d = new global::Syrivan.Smart.ViewModels.MainViewModel();
            this.SetValue(global::Xamarin.Forms.MasterDetailPage.MasterBehaviorProperty, global::Xamarin.Forms.MasterBehavior.SplitOnLandscape);
            this.SetValue(global::Xamarin.Forms.BindableObject.BindingContextProperty, d);

            this.Resources = new ResourceDictionary();
            global::Xamarin.Forms.Color __color = new global::Xamarin.Forms.Color(0, 151d/255d, 223d/255d, 1);
            global::Xamarin.Forms.Color __color1 = global::Xamarin.Forms.Color.White;
            this.Resources.Add("MainMenuBackgroundColor", __color);
            this.Resources.Add("MainMenuTextColor", __color1);

            double mediumFontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

            var __MainMenuSeparatorStyle = new Style(typeof(StackLayout));
            __MainMenuSeparatorStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, 15, 0, 15) });
            this.Resources.Add("MainMenuSeparator", __MainMenuSeparatorStyle);

            var __MainMenuItemStyle = new Style(typeof(StackLayout));
            __MainMenuItemStyle.Setters.Add(new Setter { Property = StackLayout.OrientationProperty, Value = StackOrientation.Horizontal });
            __MainMenuItemStyle.Setters.Add(new Setter { Property = Xamarin.Forms.Layout.PaddingProperty, Value = new Thickness(0, 6, 0, 6) });
            this.Resources.Add("MainMenuItem", __MainMenuItemStyle);

            var __MainMenuItemImageStyle = new Style(typeof(Image));
            __MainMenuItemImageStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 24d });
            this.Resources.Add("MainMenuItemImage", __MainMenuItemImageStyle);

            var __MainMenuItemNameLabelStyle = new Style(typeof(Label));
            __MainMenuItemNameLabelStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.StartAndExpand });
            __MainMenuItemNameLabelStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            __MainMenuItemNameLabelStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(10, 0, 0, 0) });
            __MainMenuItemNameLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = this.Resources["MainMenuTextColor"] });
            __MainMenuItemNameLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = mediumFontSize });
            this.Resources.Add("MainMenuItemNameLabel", __MainMenuItemNameLabelStyle);

            var __MainMenuItemAlertFrameStyle = new Style(typeof(Frame));
            __MainMenuItemAlertFrameStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.End });
            __MainMenuItemAlertFrameStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            __MainMenuItemAlertFrameStyle.Setters.Add(new Setter { Property = Xamarin.Forms.Layout.PaddingProperty, Value = new Thickness(5, 0, 5, 0) });
            __MainMenuItemAlertFrameStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#23AFFC") });
            __MainMenuItemAlertFrameStyle.Setters.Add(new Setter { Property = Frame.BorderColorProperty, Value = Color.Transparent });
            __MainMenuItemAlertFrameStyle.Setters.Add(new Setter { Property = Frame.HasShadowProperty, Value = false });
            this.Resources.Add("MainMenuItemAlertFrame", __MainMenuItemAlertFrameStyle);

            var __MainMenuItemAlertLabelStyle = new Style(typeof(Label));
            __MainMenuItemAlertLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = this.Resources["MainMenuTextColor"] });
            __MainMenuItemAlertLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = mediumFontSize });
            this.Resources.Add("MainMenuItemAlertLabel", __MainMenuItemAlertLabelStyle);

            string Translate(string key) =>
                (string)((Xamarin.Forms.Xaml.IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);

            StackLayout CreateMenuItem(string imageFile, string textKey, EventHandler tapped)
            {
                var item = new StackLayout { Style = (Style)this.Resources["MainMenuItem"] };
                var tap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                tap.Tapped += tapped;
                item.GestureRecognizers.Add(tap);
                item.Children.Add(new Image
                {
                    Source = imageFile,
                    Style = (Style)this.Resources["MainMenuItemImage"]
                });
                item.Children.Add(new Label
                {
                    Style = (Style)this.Resources["MainMenuItemNameLabel"],
                    Text = Translate(textKey)
                });
                return item;
            }

            var menuPage = new ContentPage
            {
                Padding = new Thickness(10),
                Title = Translate("AppName"),
                Icon = "Menu.png",
                BackgroundColor = (Color)this.Resources["MainMenuBackgroundColor"]
            };

            var grid = new Grid { Margin = new Thickness(5) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            var header = new StackLayout { HorizontalOptions = LayoutOptions.Center };
            Grid.SetRow(header, 0);
            header.Children.Add(new SvgCachedImage
            {
                Source = (ImageSource)new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString("resource://Syrivan.Smart.Resources.AppIcon.svg"),
                WidthRequest = 80,
                HeightRequest = 80,
                Margin = new Thickness(10)
            });
            header.Children.Add(new Label
            {
                Text = Translate("AppName"),
                TextColor = (Color)this.Resources["MainMenuTextColor"],
                FontSize = 28,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(5)
            });

            var connectionStack = new StackLayout { Spacing = 3 };
            var resetTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            resetTap.SetBinding(TapGestureRecognizer.CommandProperty, "ResetConnectionCommand");
            connectionStack.GestureRecognizers.Add(resetTap);

            var activeZoneLabel = new Label
            {
                TextColor = (Color)this.Resources["MainMenuTextColor"],
                FontSize = mediumFontSize,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            activeZoneLabel.SetBinding(Label.TextProperty, "ActiveZone");
            connectionStack.Children.Add(activeZoneLabel);

            var connectionStateLabel = new Label
            {
                TextColor = Color.LightGray,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            connectionStateLabel.SetBinding(Label.TextProperty, "ConnectionState");
            connectionStack.Children.Add(connectionStateLabel);

            header.Children.Add(connectionStack);
            grid.Children.Add(header);

            var menu = new StackLayout { Margin = new Thickness(15, 25, 15, 15) };
            Grid.SetRow(menu, 1);

            menu.Children.Add(CreateMenuItem("Zone.png", "MenuZone", MenuZone_Tapped));

            var controlItem = CreateMenuItem("Control.png", "MenuControl", MenuControl_Tapped);
            controlItem.SetBinding(VisualElement.OpacityProperty, "ControlMenuOpacity");
            var alertLabel = new Label { Style = (Style)this.Resources["MainMenuItemAlertLabel"] };
            alertLabel.SetBinding(Label.TextProperty, "ControlAlertCount");
            controlItem.Children.Add(new Frame
            {
                Style = (Style)this.Resources["MainMenuItemAlertFrame"],
                Content = alertLabel
            });
            menu.Children.Add(controlItem);

            var manageItem = CreateMenuItem("Manage.png", "MenuManage", MenuManage_Tapped);
            manageItem.SetBinding(VisualElement.OpacityProperty, "ManageMenuOpacity");
            menu.Children.Add(manageItem);

            var debugItem = CreateMenuItem("Debug.png", "MenuDebug", MenuDebug_Tapped);
            debugItem.SetBinding(VisualElement.IsVisibleProperty, "IsDebugEnabled");
            menu.Children.Add(debugItem);

            menu.Children.Add(new StackLayout { Style = (Style)this.Resources["MainMenuSeparator"] });

            menu.Children.Add(CreateMenuItem("Settings.png", "MenuSettings", MenuSettings_Tapped));
            menu.Children.Add(CreateMenuItem("Help.png", "MenuHelp", MenuHelp_Tapped));

            grid.Children.Add(menu);

            var footer = new StackLayout { VerticalOptions = LayoutOptions.End };
            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);

            menuPage.Content = grid;

            this.Master = menuPage;
            this.Detail = new ContentPage();
        }
    }
}
