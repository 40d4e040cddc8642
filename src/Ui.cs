/*
 * Builds the shared WPF look and a few element builders. Resources reads Dark once, which comes
 * from Program.SystemDark, and returns a dictionary of frozen brushes and four keyed styles
 * (FieldBox, Cell, Toggle, Seg) that windows use once it is installed as the application's
 * resources. Text and Btn attach their colours by resource reference to the keys Fg, Field and
 * Line, so they repaint when a new dictionary replaces the old one. The styles instead hold the
 * brush objects of the build that made them. Res looks keys up through Application.Current, so it
 * works only after the dictionary is installed. Icon prefers the size-specific image from
 * Icons.Prepared and falls back to Icons.Master.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MultiDock
{
    /// <summary>
    /// The look every window shares: the font, the themed brushes and styles that windows ask for
    /// by key, and small builders for text, buttons and icons.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// A comma-separated family list makes WPF fall back to the next family when the first is
        /// not installed.
        /// </summary>
        public static readonly FontFamily Font = new FontFamily("Segoe UI Variable Text, Segoe UI");

        /// <summary>
        /// Read live on every access; Resources samples it only once, so a change of system theme
        /// shows only after Resources is called again and the result installed.
        /// </summary>
        public static bool Dark { get { return Program.SystemDark; } }

        /// <summary>
        /// Used for the Toggle track and the checked Seg; each trigger wraps it in a new, unfrozen
        /// brush.
        /// </summary>
        static readonly Color Accent = Color.FromRgb(0, 120, 212);

        // Foreground by resource reference, so the text follows the theme's brushes.
        public static TextBlock Text(string text, double size, string brushKey, bool bold = false)
        {
            var t = new TextBlock { Text = text, FontSize = size, FontFamily = Font };
            // SemiBold rather than Bold, so "bold" text is one step lighter than FontWeights.Bold.
            if (bold) t.FontWeight = FontWeights.SemiBold;
            // A resource reference is resolved through the element tree and application resources
            // when the text is shown, so the TextBlock may be built before the dictionary is
            // installed.
            t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            return t;
        }

        public static Button Btn(string text, Action click)
        {
            var b = new Button { Content = text, FontFamily = Font, FontSize = 13, Padding = new Thickness(14, 6, 14, 6),
                                 BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand };
            b.SetResourceReference(Control.BackgroundProperty, "Field");
            b.SetResourceReference(Control.ForegroundProperty, "Fg");
            b.SetResourceReference(Control.BorderBrushProperty, "Line");
            // The wrapper drops sender and event args; click is invoked on every Click, so a null
            // action throws at click time, not here.
            b.Click += delegate { click(); };
            return b;
        }

        // dynamic: Spotlight assigns it to FontFamily uncast, the other windows cast it
        public static dynamic Res(string key)
        {
            // FindResource throws when the key is found nowhere; because the result is dynamic, a
            // wrong cast by a caller also fails only at run time.
            return Application.Current.FindResource(key);
        }

        public static FrameworkElement Icon(string path, int size)
        {
            // A null from Prepared falls through to the master image; Stretch.Uniform then scales
            // whichever source was picked into the size-by-size box, keeping its aspect ratio.
            ImageSource src = Icons.Prepared(path, size) ?? (ImageSource)Icons.Master(path);
            return new Image { Source = src, Width = size, Height = size, Stretch = Stretch.Uniform };
        }

        static SolidColorBrush Brush(byte a, byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            // Frozen brushes are read-only and can be shared by every window and style setter that
            // gets this same instance.
            br.Freeze();
            return br;
        }

        /// <summary>
        /// The resources for Application.Resources, in the dark or the light set by Dark.
        /// </summary>
        public static ResourceDictionary Resources()
        {
            // Taken once so every brush and style in this dictionary comes from the same set, even
            // if SystemDark changes while it is being built.
            bool dark = Dark;
            var d = new ResourceDictionary();
            d["WinBg"] = dark ? Brush(255, 32, 32, 32) : Brush(255, 243, 243, 243);
            d["CardBg"] = dark ? Brush(255, 43, 43, 43) : Brush(255, 251, 251, 251);
            // Line and hot are translucent so they tint whatever lies beneath; alpha 40 of 255
            // white is about 16 % white over the background.
            d["Line"] = dark ? Brush(40, 255, 255, 255) : Brush(30, 0, 0, 0);
            d["Fg"] = dark ? Brush(255, 255, 255, 255) : Brush(255, 26, 26, 26);
            d["Sub"] = dark ? Brush(255, 170, 170, 170) : Brush(255, 96, 96, 96);
            // Alpha 200 of 255 leaves the glass about 78 % opaque.
            d["GlassBg"] = dark ? Brush(200, 32, 32, 36) : Brush(200, 246, 246, 248);
            d["Field"] = dark ? Brush(255, 55, 55, 55) : Brush(255, 255, 255, 255);
            d["IconFont"] = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
            // Not stored under a key; it is only reachable through the Cell hover trigger below.
            Brush hot = dark ? Brush(36, 255, 255, 255) : Brush(24, 0, 0, 0);

            var field = new Style(typeof(TextBox));
            // These setters take the brush objects themselves, not resource references, so a
            // FieldBox keeps this build's colours until a new dictionary with new styles replaces
            // it.
            field.Setters.Add(new Setter(Control.BackgroundProperty, d["Field"]));
            field.Setters.Add(new Setter(Control.ForegroundProperty, d["Fg"]));
            field.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, d["Fg"]));
            field.Setters.Add(new Setter(Control.BorderBrushProperty, d["Line"]));
            field.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            field.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 5, 6, 5)));
            field.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
            // Stored under an explicit key rather than the TextBox type, so only text boxes that
            // ask for "FieldBox" get this style.
            d["FieldBox"] = field;

            // Cell: a round button that lights on hover.
            var cellBorder = new FrameworkElementFactory(typeof(Border), "bd");
            // A transparent background rather than none keeps the whole rounded area hit-testable,
            // so IsMouseOver fires over empty parts of the cell too.
            cellBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            cellBorder.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            cellBorder.AppendChild(Centered());
            // The template does not bind the button's Background, BorderBrush or Padding, so
            // setting those on a Cell button has no visible effect; only the hover brush shows.
            var cellT = new ControlTemplate(typeof(Button)) { VisualTree = cellBorder };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // The target name "bd" must match the name given to the Border factory, or the
            // template fails when applied.
            hover.Setters.Add(new Setter(Border.BackgroundProperty, hot, "bd"));
            cellT.Triggers.Add(hover);
            var cell = new Style(typeof(Button));
            cell.Setters.Add(new Setter(Control.TemplateProperty, cellT));
            cell.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
            d["Cell"] = cell;

            // Toggle: a checkbox drawn as a switch, the knob sliding right and the track lit when on.
            var track = new FrameworkElementFactory(typeof(Border), "track");
            track.SetValue(FrameworkElement.WidthProperty, 40.0);
            track.SetValue(FrameworkElement.HeightProperty, 20.0);
            // A radius of half the 20 px height gives the track fully round ends.
            track.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            track.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            track.SetValue(Border.BorderBrushProperty, d["Sub"]);
            track.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var knob = new FrameworkElementFactory(typeof(Ellipse), "knob");
            knob.SetValue(FrameworkElement.WidthProperty, 12.0);
            knob.SetValue(FrameworkElement.HeightProperty, 12.0);
            // With the 1 px track border and 3 px margin, the knob sits 4 px in from either outer
            // edge: left at 4 to 16 when off, right at 24 to 36 when on.
            knob.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
            knob.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            knob.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            knob.SetValue(Shape.FillProperty, d["Sub"]);
            track.AppendChild(knob);
            // The template has no ContentPresenter, so any Content given to a CheckBox with this
            // style is not drawn.
            var toggleT = new ControlTemplate(typeof(CheckBox)) { VisualTree = track };
            var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            on.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Accent), "track"));
            on.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Accent), "track"));
            // Switching the alignment moves the knob in one step; nothing animates it.
            on.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "knob"));
            on.Setters.Add(new Setter(Shape.FillProperty, Brushes.White, "knob"));
            toggleT.Triggers.Add(on);
            var toggle = new Style(typeof(CheckBox));
            toggle.Setters.Add(new Setter(Control.TemplateProperty, toggleT));
            toggle.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
            d["Toggle"] = toggle;

            // Seg: one segment of a row of choices, the checked one lit with the accent.
            var seg = new FrameworkElementFactory(typeof(Border), "seg");
            seg.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            seg.SetValue(Border.PaddingProperty, new Thickness(12, 4, 12, 4));
            seg.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            seg.AppendChild(Centered());
            // RadioButtons that share a parent or GroupName are mutually exclusive, so only one
            // segment in a row shows the accent.
            var segT = new ControlTemplate(typeof(RadioButton)) { VisualTree = seg };
            var chosen = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            chosen.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Accent), "seg"));
            segT.Triggers.Add(chosen);
            var segStyle = new Style(typeof(RadioButton));
            segStyle.Setters.Add(new Setter(Control.TemplateProperty, segT));
            segStyle.Setters.Add(new Setter(Control.ForegroundProperty, d["Fg"]));
            segStyle.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
            segStyle.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
            // The style trigger overrides the style's Fg setter while checked, and the
            // ContentPresenter's text inherits the white foreground against the accent.
            var lit = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            lit.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            segStyle.Triggers.Add(lit);
            d["Seg"] = segStyle;
            return d;
        }

        /// <summary>
        /// Returns a new factory on each call, so Cell and Seg each get their own presenter.
        /// </summary>
        static FrameworkElementFactory Centered()
        {
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            return content;
        }
    }
}
