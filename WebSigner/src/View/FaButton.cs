/*
 * Composes a tappable button from plain views stacked in one grid cell exposed through View: a
 * rounded Frame underneath and a text label over it. For the Left and Right alignments a separate
 * icon label sits on top. In the CenterLeft and CenterRight alignments the icon glyph is instead
 * folded into the text label as a FontAwesome span. One tap recognizer, shared by both labels,
 * delivers taps to Clicked handlers and to the Command. Margin and IsEnabled fan out to the inner
 * views so the stacked pieces stay aligned and enabled together.
 */
using System;
using Xamarin.Forms;

namespace WebSigner.View
{
    public class FaButton
    {
        private readonly Frame _button;
        private readonly Label _label;
        private readonly Label _labelFa;
        /// <summary>
        /// Set only for the centred alignments when a non-empty glyph is given; LabelStyle checks
        /// it for null.
        /// </summary>
        private readonly Span _faSpan;
        private Grid _fixButtonGrid;
        private readonly TapGestureRecognizer _tapRecognizer;
        private readonly FaButtonTextAlignment _alignment;

        public Thickness Margin
        {
            get => _button.Margin;
            set
            {
                _button.Margin = value;
                // The labels are offset from the frame so text and icon sit inside its edge. With
                // Right, the text starts 10 further in and the icon ends 10 before the right edge.
                // With Left, the text is pushed 50 in to clear the icon, which itself sits 10 in.
                // Example: value (5,0,5,0) with Left gives text (55,0,15,0) and icon (15,0,5,0).
                if (_alignment == FaButtonTextAlignment.Right) {
                    _label.Margin = new Thickness(value.Left + 10, value.Top, value.Right, value.Bottom);
                    _labelFa.Margin = new Thickness(value.Left, value.Top, value.Right + 10, value.Bottom);
                }
                else if (_alignment == FaButtonTextAlignment.Left) {
                    _label.Margin = new Thickness(value.Left + 50, value.Top, value.Right + 10, value.Bottom);
                    _labelFa.Margin = new Thickness(value.Left + 10, value.Top, value.Right, value.Bottom);
                }
                else
                {
                    // The centred alignments carry the icon inside _label, so _labelFa keeps its
                    // constructed margin.
                    _label.Margin = value;
                }
            }
        }

        public bool IsEnabled
        {
            get => _button.IsEnabled;
            set
            {
                _button.IsEnabled = value;
                _label.IsEnabled = value;
                _labelFa.IsEnabled = value;
            }
        }

        public Grid View { get; private set; }

        public Style ButtonStyle
        {
            get => _button.Style;
            set => _button.Style = value;
        }

        public Style LabelStyle
        {
            get => _label.Style;
            set
            {
                _label.Style = value;
                if (_faSpan != null) {
                    // Copies the font size the new style gives the label onto the glyph span so
                    // the icon matches the text.
                    _faSpan.FontSize = _label.FontSize;
                }
            }
        }
        public Style IconStyle
        {
            get => _labelFa.Style;
            set => _labelFa.Style = value;
        }


        public void SetButtonStyle(Style lightMode, Style darkMode)
        {
            // These three methods bind a style to the app theme, switching between the light and
            // dark style when the theme changes.
            _button.SetOnAppTheme(VisualElement.StyleProperty, lightMode, darkMode);
        }
        public void SetLabelStyle(Style lightMode, Style darkMode)
        {
            _label.SetOnAppTheme(Label.StyleProperty, lightMode, darkMode);
        }
        public void SetIconStyle(Style lightMode, Style darkMode)
        {
            _labelFa.SetOnAppTheme(Label.StyleProperty, lightMode, darkMode);
        }

        public EventHandler Clicked
        {
            set
            {
                // Each assignment adds one more tap handler; earlier handlers stay attached, and
                // assigning null adds nothing. The wrapper reads IsEnabled at tap time, so taps on
                // a disabled button are dropped.
                if (value != null)
                {
                    _tapRecognizer.Tapped += (s, a) =>
                    {
                        if (IsEnabled)
                        {
                            value(s, a);
                        }
                    };
                }
            }
        }

        public Command Command
        {
            // Command and CommandProperty go straight to the shared tap recognizer, so they apply
            // to taps on either label.
            set => _tapRecognizer.Command = value;
        }

        public Object CommandProperty
        {
            set => _tapRecognizer.CommandParameter = value;
        }

        public void SetBinding(BindableProperty bindingProperty, string path) 
        {
            // Binds a property of the tap recognizer, such as its command, to a path on the
            // binding context.
            _tapRecognizer.SetBinding(bindingProperty, path);
        }

        public void SetBindingForLabel(BindableProperty bindingProperty, string path, BindingMode bindingMode = BindingMode.Default, IValueConverter converter = null)
        {
            // Applies the same property, path, mode and converter to both the text label and the
            // icon label.
            _label.SetBinding(bindingProperty, path, bindingMode, converter);
            _labelFa.SetBinding(bindingProperty, path, bindingMode, converter);
        }

        public FaButton(string text, string faUnicode = null, FaButtonTextAlignment alignment = FaButtonTextAlignment.CenterLeft, double? height = null)
        {
            _button = new Frame
            {
                CornerRadius = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
            };

            _alignment = alignment;

            _label = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                Text = text,
                Margin = new Thickness(10, 0)
            };

            _labelFa = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Text = faUnicode,
                Margin = new Thickness(10, 0)
            };

            // For the centred alignments the whole content is one centred label. Example:
            // CenterLeft with a glyph and the text Sign yields the spans glyph, space, Sign.
            // CenterRight yields Sign, then space plus glyph in one span.
            if (alignment == FaButtonTextAlignment.CenterLeft || alignment == FaButtonTextAlignment.CenterRight)
            {
                _label.HorizontalTextAlignment = TextAlignment.Center;
                FormattedString formattedString = new FormattedString();

                if (alignment == FaButtonTextAlignment.CenterLeft && !String.IsNullOrEmpty(faUnicode))
                {
                    _faSpan = new Span
                    {
                        Text = faUnicode ?? "",
                        FontFamily = AppStyles.FontAwesome
                    }; 
                    formattedString.Spans.Add(_faSpan);

                    // The separating space is only added when there is text to separate from.
                    if (!String.IsNullOrEmpty(text))
                    {
                        formattedString.Spans.Add(new Span
                        {
                            Text = " ",
                            FontFamily = AppStyles.FontAwesome
                        });
                    }
                }

                formattedString.Spans.Add(new Span
                {
                    Text = text
                });

                if (alignment == FaButtonTextAlignment.CenterRight && !String.IsNullOrEmpty(faUnicode))
                {
                    _faSpan = new Span
                    {
                        Text = " " + faUnicode,
                        FontFamily = AppStyles.FontAwesome
                    }; 
                    formattedString.Spans.Add(_faSpan);
                }

                _label.FormattedText = formattedString;
            }
            else 
            {
                _label.Text = text;
            }
            

            // Only Left and Right show _labelFa as its own view, pushed to the end or the start of
            // the cell.
            if (alignment == FaButtonTextAlignment.Right)
            {
                _labelFa.HorizontalOptions = LayoutOptions.EndAndExpand;
            }
            else if (alignment == FaButtonTextAlignment.Left)
            {
                _labelFa.HorizontalOptions = LayoutOptions.StartAndExpand;
            }

            _tapRecognizer = new TapGestureRecognizer();

            // Taps register on the labels that lie over the frame; the frame has no recognizer of
            // its own.
            _label.GestureRecognizers.Add(_tapRecognizer);
            _labelFa.GestureRecognizers.Add(_tapRecognizer);

            View = new Grid
            { 
                ColumnSpacing = 0,
                RowSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            // Without a height the row sizes to its content. With one, both grids use a fixed row
            // of that many units, so 48 gives a 48-unit button.
            if(height == null)
            {
                View.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            }
            else
            {
                View.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height.Value, GridUnitType.Absolute) });
            }

            _fixButtonGrid = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            if (height == null)
            {
                _fixButtonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            }
            else
            {
                _fixButtonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height.Value, GridUnitType.Absolute) });
            }

            // Children added later are drawn on top, so the order frame, text, icon keeps the
            // frame as the background.
            _fixButtonGrid.Children.Add(_button, 0, 0);
            View.Children.Add(_fixButtonGrid, 0, 0);
            View.Children.Add(_label, 0, 0);
            if (alignment != FaButtonTextAlignment.CenterLeft && alignment != FaButtonTextAlignment.CenterRight)
            {
                View.Children.Add(_labelFa, 0, 0);
            }
        }
    }
}
