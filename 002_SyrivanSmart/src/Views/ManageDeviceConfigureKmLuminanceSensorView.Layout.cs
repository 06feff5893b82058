/*
 * Builds the luminance-sensor settings form in code. It first registers page-local styles as
 * resources, then stacks labelled sections whose values and commands bind by path to the
 * BindingContext. Every section below the top checkbox hides while "Enabled" is false. The
 * threshold and hysteresis inputs also need "ZeroLevelTransitionEnabled". Shared helpers build the
 * two-row section grid, the whole-number input and the localized text.
 */
using FFImageLoading.Svg.Forms;
using Syrivan.Smart.Localization;
using Syncfusion.SfNumericTextBox.XForms;
using Syncfusion.SfNumericUpDown.XForms;
using Syncfusion.SfRangeSlider.XForms;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    public partial class ManageDeviceConfigureKmLuminanceSensorView : ContentView
    {
        private void InitializeComponent()
        {
            var nameLabelStyle = new Style(typeof(Label));
            nameLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) });
            nameLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Gray });

            var rangeSliderStyle = new Style(typeof(SfRangeSlider));
            rangeSliderStyle.Setters.Add(new Setter { Property = SfRangeSlider.OrientationProperty, Value = Syncfusion.SfRangeSlider.XForms.Orientation.Horizontal });
            rangeSliderStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(20, -10, 20, 0) });

            var comboBoxStyle = new Style(typeof(SfComboBox));
            comboBoxStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(10, 0, 10, 0) });

            var checkBoxStyle = new Style(typeof(SfCheckBox));
            checkBoxStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(10, 10, 0, 5) });
            checkBoxStyle.Setters.Add(new Setter { Property = ToggleButton.CheckedColorProperty, Value = Color.CornflowerBlue });

            var numericTextBoxStyle = new Style(typeof(SfNumericTextBox));
            numericTextBoxStyle.Setters.Add(new Setter { Property = SfNumericTextBox.TextColorProperty, Value = Color.Black });
            numericTextBoxStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(10, 0, 10, 0) });

            var numericUpDownStyle = new Style(typeof(SfNumericUpDown));
            numericUpDownStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(10, 0, 10, 0) });

            Resources = new ResourceDictionary
            {
                { "ConfigurationNameLabel", nameLabelStyle },
                { "ConfigurationValueRangeSlider", rangeSliderStyle },
                { "ConfigurationValueComboBox", comboBoxStyle },
                { "ConfigurationValueCheckBox", checkBoxStyle },
                { "ConfigurationValueNumericTextBox", numericTextBoxStyle },
                { "ConfigurationValueNumericUpDown", numericUpDownStyle }
            };

            var defaultButtonStyle = (Style)Application.Current.Resources["DefaultButton"];

            var rootLayout = new StackLayout { Margin = new Thickness(10), Spacing = 10 };

            // Enable switch
            var enabledCheckBox = new SfCheckBox
            {
                Text = Translate("FieldEnableLuminanceSensor"),
                Style = checkBoxStyle,
                Margin = new Thickness(0, 10, 0, 5)
            };
            enabledCheckBox.SetBinding(ToggleButton.IsCheckedProperty, "Enabled");
            var enabledGrid = new Grid();
            enabledGrid.Children.Add(enabledCheckBox);
            rootLayout.Children.Add(enabledGrid);

            // Model
            var modelGrid = CreateSectionGrid();
            modelGrid.Children.Add(new Label { Text = Translate("FieldModel"), Style = nameLabelStyle }, 0, 0);
            var modelComboBox = new SfComboBox { HorizontalOptions = LayoutOptions.FillAndExpand, Style = comboBoxStyle };
            modelComboBox.SetBinding(SfComboBox.SelectedItemProperty, new Binding("ModelType", BindingMode.TwoWay));
            modelComboBox.SetBinding(SfComboBox.ComboBoxSourceProperty, "ModelTypes");
            var detectButton = new Button { Text = Translate("ButtonDetect"), Style = defaultButtonStyle };
            detectButton.SetBinding(Button.CommandProperty, "DetectCommand");
            var modelLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            modelLayout.Children.Add(modelComboBox);
            modelLayout.Children.Add(detectButton);
            modelGrid.Children.Add(modelLayout, 0, 1);
            rootLayout.Children.Add(modelGrid);

            // Reference
            var referenceGrid = CreateSectionGrid();
            referenceGrid.Children.Add(new Label { Text = Translate("FieldReference"), Style = nameLabelStyle }, 0, 0);
            var referenceUpDown = CreateNumericUpDown("Reference", numericUpDownStyle);
            var calibrateButton = new Button { Text = Translate("ButtonCalibrate"), Style = defaultButtonStyle };
            calibrateButton.SetBinding(Button.CommandProperty, "CalibrateCommand");
            var referenceLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            referenceLayout.Children.Add(referenceUpDown);
            referenceLayout.Children.Add(calibrateButton);
            referenceGrid.Children.Add(referenceLayout, 0, 1);
            rootLayout.Children.Add(referenceGrid);

            // Zero level transition threshold
            var thresholdGrid = CreateSectionGrid();
            thresholdGrid.Children.Add(new Label { Text = Translate("FieldZeroLevelTransitionThreshold"), Style = nameLabelStyle }, 0, 0);
            var zeroLevelCheckBox = new SfCheckBox { Text = Translate("FieldEnableZeroLevelTransition"), Style = checkBoxStyle };
            zeroLevelCheckBox.SetBinding(ToggleButton.IsCheckedProperty, "ZeroLevelTransitionEnabled");
            var thresholdUpDown = CreateNumericUpDown("Threshold", numericUpDownStyle);
            thresholdUpDown.SetBinding(VisualElement.IsVisibleProperty, "ZeroLevelTransitionEnabled");
            var thresholdLayout = new StackLayout { Spacing = 5 };
            thresholdLayout.Children.Add(zeroLevelCheckBox);
            thresholdLayout.Children.Add(thresholdUpDown);
            thresholdGrid.Children.Add(thresholdLayout, 0, 1);
            rootLayout.Children.Add(thresholdGrid);

            // Zero level transition hysteresis
            var hysteresisOuterGrid = new Grid();
            hysteresisOuterGrid.SetBinding(VisualElement.IsVisibleProperty, "Enabled");
            var hysteresisGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };
            hysteresisGrid.SetBinding(VisualElement.IsVisibleProperty, "ZeroLevelTransitionEnabled");
            hysteresisGrid.Children.Add(new Label { Text = Translate("FieldZeroLevelTransitionHysteresis"), Style = nameLabelStyle }, 0, 0);
            hysteresisGrid.Children.Add(CreateNumericUpDown("Hysteresis", numericUpDownStyle), 0, 1);
            hysteresisOuterGrid.Children.Add(hysteresisGrid);
            rootLayout.Children.Add(hysteresisOuterGrid);

            // Adjustment interval
            var intervalGrid = CreateSectionGrid();
            intervalGrid.Children.Add(new Label { Text = Translate("FieldAdjustmentIntervalSecond"), Style = nameLabelStyle }, 0, 0);
            var intervalSlider = new SfRangeSlider { HeightRequest = 80, Style = rangeSliderStyle };
            intervalSlider.SetValue(SfRangeSlider.ShowValueLabelProperty, true);
            intervalSlider.SetBinding(SfRangeSlider.ValueProperty, "Interval");
            intervalSlider.SetValue(SfRangeSlider.ShowRangeProperty, false);
            intervalSlider.SetValue(SfRangeSlider.MinimumProperty, 2d);
            intervalSlider.SetValue(SfRangeSlider.MaximumProperty, 60d);
            intervalSlider.SetValue(SfRangeSlider.StepFrequencyProperty, 1d);
            intervalSlider.SetValue(SfRangeSlider.TickFrequencyProperty, 10d);
            intervalSlider.SetValue(SfRangeSlider.ToolTipPrecisionProperty, 1);
            intervalGrid.Children.Add(intervalSlider, 0, 1);
            rootLayout.Children.Add(intervalGrid);

            // Target
            var targetLayout = new StackLayout();
            targetLayout.SetBinding(VisualElement.IsVisibleProperty, "Enabled");
            targetLayout.Children.Add(new Label { Text = Translate("FieldTarget"), Style = nameLabelStyle });

            var targetGrid = new Grid
            {
                Margin = new Thickness(10),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            var targetSelectTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            targetSelectTap.SetBinding(TapGestureRecognizer.CommandProperty, "TargetSelectCommand");
            targetGrid.GestureRecognizers.Add(targetSelectTap);

            var targetIcon = new SvgCachedImage
            {
                WidthRequest = 48,
                HeightRequest = 48,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            targetIcon.SetBinding(SvgCachedImage.SourceProperty, "TargetIcon");
            var targetIconLayout = new StackLayout();
            targetIconLayout.Children.Add(targetIcon);
            targetGrid.Children.Add(targetIconLayout, 0, 0);

            var targetNameLabel = new Label
            {
                TextColor = Color.Black,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            targetNameLabel.SetBinding(Label.TextProperty, "TargetName");
            var targetNameLayout = new StackLayout { Margin = new Thickness(10, 0, 0, 0) };
            targetNameLayout.Children.Add(targetNameLabel);
            targetGrid.Children.Add(targetNameLayout, 1, 0);

            targetLayout.Children.Add(targetGrid);
            rootLayout.Children.Add(targetLayout);

            Content = rootLayout;
        }

        private static Grid CreateSectionGrid()
        {
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };
            // Ties this section's visibility to the same "Enabled" flag as the top checkbox.
            grid.SetBinding(VisualElement.IsVisibleProperty, "Enabled");
            return grid;
        }

        private static SfNumericUpDown CreateNumericUpDown(string valuePath, Style style)
        {
            var upDown = new SfNumericUpDown { HorizontalOptions = LayoutOptions.FillAndExpand, Style = style };
            upDown.SetBinding(SfNumericUpDown.ValueProperty, valuePath);
            // Zero decimal digits together with a step of 1 keeps the input to whole numbers.
            upDown.SetValue(SfNumericUpDown.MaximumDecimalDigitsProperty, 0);
            upDown.SetValue(SfNumericUpDown.MinimumProperty, 1d);
            upDown.SetValue(SfNumericUpDown.MaximumProperty, 1048575d);
            upDown.SetValue(SfNumericUpDown.StepValueProperty, 1d);
            // With AutoReverse off, stepping stops at the minimum or maximum instead of wrapping
            // around.
            upDown.SetValue(SfNumericUpDown.AutoReverseProperty, false);
            return upDown;
        }

        private static string Translate(string key)
        {
            // Reuses the TranslateExtension markup extension from code by calling ProvideValue
            // with no service provider.
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }
    }
}
