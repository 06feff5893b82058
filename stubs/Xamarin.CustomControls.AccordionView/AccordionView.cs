// Stand-in for Xamarin.CustomControls.AccordionView: folds with a header button and their content as real children.
using System;
using Xamarin.Forms;

namespace Xamarin.CustomControls
{
    public enum TextPosition
    {
        Left,
        Leading
    }

    public class AccordionView : StackLayout
    {
        public static readonly BindableProperty KeepOnlyOneItemOpenProperty =
            BindableProperty.Create(nameof(KeepOnlyOneItemOpen), typeof(bool), typeof(AccordionView), false);

        public bool KeepOnlyOneItemOpen
        {
            get { return (bool)GetValue(KeepOnlyOneItemOpenProperty); }
            set { SetValue(KeepOnlyOneItemOpenProperty, value); }
        }
    }

    public class AccordionItemClickEventArgs : EventArgs
    {
        public AccordionItemView Item { get; set; }
    }

    /// <summary>
    /// A header button and the ItemContent below it, shown only while IsOpen. Opening a fold closes its
    /// siblings when the AccordionView keeps only one open.
    /// </summary>
    public class AccordionItemView : StackLayout
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(AccordionItemView), null, propertyChanged: (b, o, n) => ((AccordionItemView)b).header.Text = (string)n);

        public static readonly BindableProperty FontAttributesProperty = Create(nameof(FontAttributes), typeof(FontAttributes), FontAttributes.None);
        public static readonly BindableProperty TextColorProperty = Create(nameof(TextColor), typeof(Color), Color.Default);
        public static readonly BindableProperty ActiveTextColorProperty = Create(nameof(ActiveTextColor), typeof(Color), Color.Default);
        public static readonly BindableProperty ButtonBackgroundColorProperty = Create(nameof(ButtonBackgroundColor), typeof(Color), Color.Default);
        public static readonly BindableProperty ButtonActiveBackgroundColorProperty = Create(nameof(ButtonActiveBackgroundColor), typeof(Color), Color.Default);
        public static readonly BindableProperty TextPositionProperty = Create(nameof(TextPosition), typeof(TextPosition), TextPosition.Left);
        public static readonly BindableProperty RightImageProperty = Create(nameof(RightImage), typeof(string), null);
        public static readonly BindableProperty BorderProperty = Create(nameof(Border), typeof(Thickness), default(Thickness));
        public static readonly BindableProperty RotateImagesProperty = Create(nameof(RotateImages), typeof(bool), false);

        public static readonly BindableProperty IsOpenProperty =
            BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(AccordionItemView), false, propertyChanged: (b, o, n) => ((AccordionItemView)b).OnIsOpenChanged());

        public static readonly BindableProperty ItemContentProperty =
            BindableProperty.Create(nameof(ItemContent), typeof(View), typeof(AccordionItemView), null, propertyChanged: (b, o, n) => ((AccordionItemView)b).OnItemContentChanged((View)o));

        private readonly Button header = new Button();

        public AccordionItemView()
        {
            Spacing = 0;
            header.Clicked += (sender, e) => SimulateClick();
            Children.Add(header);
        }

        public event EventHandler<AccordionItemClickEventArgs> OnClick;

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public FontAttributes FontAttributes { get { return (FontAttributes)GetValue(FontAttributesProperty); } set { SetValue(FontAttributesProperty, value); } }
        public Color TextColor { get { return (Color)GetValue(TextColorProperty); } set { SetValue(TextColorProperty, value); } }
        public Color ActiveTextColor { get { return (Color)GetValue(ActiveTextColorProperty); } set { SetValue(ActiveTextColorProperty, value); } }
        public Color ButtonBackgroundColor { get { return (Color)GetValue(ButtonBackgroundColorProperty); } set { SetValue(ButtonBackgroundColorProperty, value); } }
        public Color ButtonActiveBackgroundColor { get { return (Color)GetValue(ButtonActiveBackgroundColorProperty); } set { SetValue(ButtonActiveBackgroundColorProperty, value); } }
        public TextPosition TextPosition { get { return (TextPosition)GetValue(TextPositionProperty); } set { SetValue(TextPositionProperty, value); } }
        public string RightImage { get { return (string)GetValue(RightImageProperty); } set { SetValue(RightImageProperty, value); } }
        public Thickness Border { get { return (Thickness)GetValue(BorderProperty); } set { SetValue(BorderProperty, value); } }
        public bool RotateImages { get { return (bool)GetValue(RotateImagesProperty); } set { SetValue(RotateImagesProperty, value); } }
        public bool IsOpen { get { return (bool)GetValue(IsOpenProperty); } set { SetValue(IsOpenProperty, value); } }
        public View ItemContent { get { return (View)GetValue(ItemContentProperty); } set { SetValue(ItemContentProperty, value); } }

        /// <summary>A tap on the header, as the user makes it: toggles the fold, then raises OnClick.</summary>
        public void SimulateClick()
        {
            IsOpen = !IsOpen;
            OnClick?.Invoke(this, new AccordionItemClickEventArgs { Item = this });
        }

        private static BindableProperty Create(string name, Type type, object defaultValue)
        {
            return BindableProperty.Create(name, type, typeof(AccordionItemView), defaultValue);
        }

        private void OnItemContentChanged(View oldContent)
        {
            if (oldContent != null)
                Children.Remove(oldContent);
            if (ItemContent != null)
            {
                ItemContent.IsVisible = IsOpen;
                Children.Add(ItemContent);
            }
        }

        private void OnIsOpenChanged()
        {
            if (ItemContent != null)
                ItemContent.IsVisible = IsOpen;

            if (IsOpen && Parent is AccordionView accordion && accordion.KeepOnlyOneItemOpen)
            {
                foreach (var sibling in accordion.Children)
                {
                    if (sibling != this && sibling is AccordionItemView item)
                        item.IsOpen = false;
                }
            }
        }
    }
}
