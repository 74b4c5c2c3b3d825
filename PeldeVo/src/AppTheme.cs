using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PeldeVo
{
    /// <summary>
    /// The launcher's dark brass palette, body font and the shared badge and button builders.
    /// Every brush is frozen, so one instance serves every window.
    /// </summary>
    public static class AppTheme
    {
        /// <summary>Window background: the darkest ink.</summary>
        public static readonly SolidColorBrush BrushInk = FromHex("#0E141B", null);
        /// <summary>Header, footer and input background.</summary>
        public static readonly SolidColorBrush BrushInk2 = FromHex("#151E29", null);
        /// <summary>Card and row background, slightly see-through over the window background.</summary>
        public static readonly SolidColorBrush BrushSurface = FromHex("#E61B2634", null);
        /// <summary>Borders of inputs, headers and cards.</summary>
        public static readonly SolidColorBrush BrushLine = FromHex("#2E3D50", null);
        /// <summary>Borders of rows and cells.</summary>
        public static readonly SolidColorBrush BrushLineSoft = FromHex("#223041", null);
        /// <summary>Body text.</summary>
        public static readonly SolidColorBrush BrushText = FromHex("#E9E4D6", null);
        /// <summary>Secondary text and idle states.</summary>
        public static readonly SolidColorBrush BrushMuted = FromHex("#8BA1BB", null);
        /// <summary>Hints, placeholders and unset states.</summary>
        public static readonly SolidColorBrush BrushMuted2 = FromHex("#61788F", null);
        /// <summary>The brand brass: primary buttons and accents.</summary>
        public static readonly SolidColorBrush BrushBrass = FromHex("#D4AF37", null);
        /// <summary>Bright brass: titles, highlights and busy states.</summary>
        public static readonly SolidColorBrush BrushBrassHi = FromHex("#F0C469", null);
        /// <summary>Errors and stopped states.</summary>
        public static readonly SolidColorBrush BrushRed = FromHex("#C8453D", null);
        /// <summary>Running and healthy states.</summary>
        public static readonly SolidColorBrush BrushGreen = FromHex("#3F9E6A", null);

        /// <summary>Traditional Chinese UI fonts, first installed one wins.</summary>
        public static readonly FontFamily BodyFont =
            new FontFamily("Microsoft JhengHei UI, Microsoft JhengHei, PMingLiU, MingLiU, Segoe UI");

        /// <summary>
        /// Flat button look: a rounded border around the centred content; the border turns brass
        /// under the mouse and the button fades when disabled. Declared after the brushes it uses.
        /// </summary>
        private static readonly ControlTemplate ButtonTemplate = CreateButtonTemplate();

        /// <summary>
        /// Ink background, light text and the body font. The system window brush is darkened too,
        /// so drop-down lists of combo boxes stay readable with the light text.
        /// </summary>
        public static void ApplyTheme(Window window)
        {
            window.Background = BrushInk;
            window.Foreground = BrushText;
            window.FontFamily = BodyFont;
            window.UseLayoutRounding = true;
            window.Resources[SystemColors.WindowBrushKey] = BrushInk2;
            window.Resources[SystemColors.WindowTextBrushKey] = BrushText;
        }

        /// <summary>A small rounded label, e.g. a news category or an error category.</summary>
        public static Border CreateBadge(string text, Brush background, Brush foreground, double fontSize)
        {
            return new Border
            {
                Background = background,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = foreground,
                    FontSize = fontSize,
                    FontWeight = FontWeights.SemiBold
                }
            };
        }

        /// <summary>A quiet outlined button for secondary actions.</summary>
        public static Button CreateGhostButton(string text, double fontSize)
        {
            return CreateButton(text, fontSize, Brushes.Transparent, BrushText, BrushLine);
        }

        /// <summary>A filled brass button for the main action of a view.</summary>
        public static Button CreatePrimaryButton(string text, double fontSize)
        {
            Button button = CreateButton(text, fontSize, BrushBrass, BrushInk, BrushBrass);
            button.FontWeight = FontWeights.Bold;
            return button;
        }

        /// <summary>
        /// The frozen brush of a "#RRGGBB" or "#AARRGGBB" colour; <paramref name="fallback"/> when
        /// the text is no colour (a null fallback lets the error through).
        /// </summary>
        internal static SolidColorBrush FromHex(string hex, SolidColorBrush fallback)
        {
            try
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                brush.Freeze();
                return brush;
            }
            catch (System.Exception) when (fallback != null)
            {
                return fallback;
            }
        }

        private static Button CreateButton(string text, double fontSize, Brush background, Brush foreground, Brush border)
        {
            return new Button
            {
                Content = text,
                FontSize = fontSize,
                Background = background,
                Foreground = foreground,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 3, 10, 3),
                Cursor = Cursors.Hand,
                Template = ButtonTemplate
            };
        }

        private static ControlTemplate CreateButtonTemplate()
        {
            var chrome = new FrameworkElementFactory(typeof(Border), "chrome");
            chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            chrome.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            chrome.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            chrome.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            chrome.AppendChild(presenter);

            var template = new ControlTemplate(typeof(Button)) { VisualTree = chrome };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, BrushBrassHi, "chrome"));
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "chrome"));
            template.Triggers.Add(hover);
            template.Triggers.Add(disabled);
            template.Seal();
            return template;
        }
    }
}
