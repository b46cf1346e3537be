/*
 * Builds a support prompt shown over an owner window. It combines artwork chosen by ImageIndex,
 * invisible clickable hotspots laid over that artwork, a Stripe payment panel with a QR code, and
 * a footer with a reminder opt-out and choice buttons. Saving and link opening all go through the
 * delegates passed to the constructor. A save that throws IOException or
 * UnauthorizedAccessException is shown in the status line and sent to report, and the window stays
 * open. The chosen flag records a successful save so the Closing handler does not save a second
 * time.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace TViewAlertsCopier;

sealed class SupportWindow : Window
{
    /// <summary>
    /// The payment target used by the button, the hyperlink's NavigateUri and every hotspot or link
    /// path through OpenStripe.
    /// </summary>
    internal const string StripeUrl = "https://buy.stripe.com/PAYMENT_LINK_ID";
    /// <summary>
    /// Shared status line that starts with the reminder-interval explanation and is overwritten by
    /// preference changes, Stripe opening and Failure.
    /// </summary>
    readonly TextBlock status = new()
    {
        Foreground = Theme.Muted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 10, 0, 0),
        LineHeight = 19
    };

    /// <summary>
    /// Callbacks supplied by the owner; choose and setDisabled persist state and may throw, and
    /// this window catches the IO and access errors and reports them.
    /// </summary>
    readonly Action<SupportChoice> choose;
    readonly Action<bool> setDisabled;
    readonly Action<string> report;
    readonly Action<string> openLink;

    /// <summary>
    /// Zero-based artwork selector that picks both the image file and the hotspot row; the bounds
    /// table has six rows, so any other value throws IndexOutOfRangeException when indexed.
    /// </summary>
    internal int ImageIndex { get; }

    /// <summary>
    /// Reads a bitmap from the application's Assets/Support resources; OnLoad decodes it fully
    /// during EndInit, and Freeze makes it read-only so it can be shared.
    /// </summary>
    internal static BitmapSource LoadImage(string name)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new($"pack://application:,,,/Assets/Support/{name}");
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    internal SupportWindow(
        Window owner,
        SupportPresentation presentation,
        Action<SupportChoice> choose,
        Action<bool> setDisabled,
        Action<string> report,
        Action<string>? openLink = null)
    {
        this.choose = choose;
        this.setDisabled = setDisabled;
        this.report = report;
        // The default opener hands the URL to the shell, so the system's default handler opens it;
        // a caller can pass its own delegate instead.
        this.openLink = openLink ?? (url =>
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
        ImageIndex = presentation.ImageIndex;
        Owner = owner;
        Title = $"SUPPORT — {Program.WindowTitle}";
        Icon = AppAssets.Icon;
        Background = Theme.Background;
        Foreground = Theme.Foreground;
        FontFamily = new("Segoe UI");
        FontSize = 13;
        // Size is capped to fit the work area with 40 pixels spare, and the minimums never exceed
        // that size: on a 600-wide work area, Width becomes 560 and MinWidth 560 rather than 620.
        Width = Math.Min(940, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(850, SystemParameters.WorkArea.Height - 40);
        MinWidth = Math.Min(620, Width);
        MinHeight = Math.Min(480, Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // The native handle exists only after SourceInitialized, so the dark title bar is applied
        // there.
        SourceInitialized += (_, _) =>
            NativeExtra.DarkTitleBar(new WindowInteropHelper(this).Handle);

        var grid = new Grid { Margin = new(22) };
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });

        grid.Children.Add(new TextBlock
        {
            Text = "Support continued development",
            FontSize = 23,
            FontWeight = FontWeights.SemiBold,
            Margin = new(0, 0, 0, 16),
            TextWrapping = TextWrapping.Wrap
        });

        var contentRow = new WrapPanel();
        // Artwork files are numbered from 1, so ImageIndex 0 loads the file ending in _1.png.
        var artSource = LoadImage($"TView_Alerts_subscription_{ImageIndex + 1}.png");
        // The canvas takes the image's pixel size so the hotspot rectangles, given in image
        // pixels, line up with the artwork; art must be assigned before AddClickTarget runs
        // because that method appends to it.
        art = new Canvas
        {
            Width = artSource.PixelWidth,
            Height = artSource.PixelHeight
        };
        var artImage = new System.Windows.Controls.Image
        {
            Source = artSource,
            Width = artSource.PixelWidth,
            Height = artSource.PixelHeight
        };
        AutomationProperties.SetName(
            artImage,
            $"Optional development support, artwork {ImageIndex + 1} of 6. All app features remain available for free.");
        art.Children.Add(artImage);

        // One row per artwork holding the subscribe, continue-free and close rectangles as X, Y,
        // width and height in that image's pixel coordinates; the row order must match the
        // numbered image files.
        var (subscribeBounds, continueBounds, closeBounds) = new[]
        {
            (new Rect(23, 382, 451, 50), new Rect(130, 437, 238, 32), new Rect(438, 14, 37, 34)),
            (new Rect(24, 382, 340, 48), new Rect(98, 435, 210, 32), new Rect(446, 15, 34, 34)),
            (new Rect(23, 383, 451, 48), new Rect(122, 435, 253, 32), new Rect(439, 14, 35, 34)),
            (new Rect(25, 379, 363, 46), new Rect(119, 433, 255, 32), new Rect(441, 15, 34, 34)),
            (new Rect(26, 370, 440, 51), new Rect(108, 430, 290, 30), new Rect(447, 14, 34, 34)),
            (new Rect(26, 370, 322, 49), new Rect(105, 430, 255, 32), new Rect(440, 14, 36, 34))
        }[ImageIndex];
        // Hotspots are added after the image so they sit above it in the canvas; the close hotspot
        // counts as continuing for free, like Escape and the title-bar close.
        AddClickTarget("Subscribe", "support-subscribe", subscribeBounds, OpenStripe);
        AddClickTarget("Continue for free", "support-continue-free", continueBounds, () => Finish(SupportChoice.ContinueFree));
        AddClickTarget("Close reminder", "support-art-close", closeBounds, () => Finish(SupportChoice.ContinueFree));
        // The Viewbox scales the canvas and its hotspots together to 500 wide: an artwork 1000
        // pixels wide is drawn at half size, so a 451-wide hotspot becomes about 225 wide and
        // still covers the same spot.
        contentRow.Children.Add(new Viewbox
        {
            Child = art,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Width = 500,
            Margin = new(0, 0, 24, 16)
        });

        var paymentPanel = new StackPanel { Width = 270, Margin = new(0, 8, 0, 16) };
        paymentPanel.Children.Add(new TextBlock { Text = "Pay with Stripe", FontSize = 21, FontWeight = FontWeights.SemiBold });
        paymentPanel.Children.Add(new TextBlock
        {
            Text = "Scan the QR code or open Stripe Checkout. Review the amount and subscription terms there before paying.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Theme.Muted,
            LineHeight = 20,
            Margin = new(0, 12, 0, 16)
        });
        var qr = new System.Windows.Controls.Image
        {
            Source = LoadImage("StripePaymentQr.png"),
            Width = 240,
            Height = 240,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(0, 0, 0, 16)
        };
        // Nearest-neighbour scaling keeps the QR code's square modules sharp-edged when the bitmap
        // is stretched to 240 by 240.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(
            qr,
            System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        AutomationProperties.SetAutomationId(qr, "support-stripe-qr");
        AutomationProperties.SetName(qr, "QR code for the Stripe payment link");
        paymentPanel.Children.Add(qr);
        var pay = new Button
        {
            Content = "Pay with Stripe",
            Background = Theme.Green,
            BorderBrush = Theme.Green,
            Foreground = Theme.Brush("#092519"),
            Padding = new(18, 12, 18, 12)
        };
        AutomationProperties.SetAutomationId(pay, "support-pay-stripe");
        pay.Click += (_, _) => OpenStripe();
        paymentPanel.Children.Add(pay);
        var stripeText = new TextBlock { Margin = new(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        var link = new Hyperlink(new Run("Open buy.stripe.com")) { NavigateUri = new(StripeUrl), Foreground = Theme.Green };
        // Navigation is intercepted and marked handled so the link goes through OpenStripe,
        // sharing the opener delegate and its error reporting with the button.
        link.RequestNavigate += (_, e) => { OpenStripe(); e.Handled = true; };
        stripeText.Inlines.Add(link);
        paymentPanel.Children.Add(stripeText);
        paymentPanel.Children.Add(new TextBlock
        {
            Text = "Support is optional. All app features remain available when you continue for free.",
            Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            Margin = new(0, 16, 0, 0)
        });
        contentRow.Children.Add(paymentPanel);
        // With horizontal scrolling disabled the WrapPanel gets a finite width, so the 270-wide
        // payment panel wraps below the 500-wide artwork when the window is too narrow for both
        // side by side.
        var scroller = new ScrollViewer
        {
            Content = contentRow,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new(0, 0, 8, 0)
        };
        Grid.SetRow(scroller, 1);
        grid.Children.Add(scroller);

        var footer = new StackPanel { Margin = new(0, 12, 0, 0) };
        // The checkbox starts from the stored setting, and its handlers are attached only after
        // IsChecked is set, so building the window does not trigger a save.
        disabled = new()
        {
            Content = "Don't show payment reminders",
            IsChecked = presentation.RemindersDisabled,
            Foreground = Theme.Foreground
        };
        AutomationProperties.SetAutomationId(disabled, "support-disable-reminders");
        disabled.Checked += (_, _) => ReminderSettingChanged();
        disabled.Unchecked += (_, _) => ReminderSettingChanged();
        footer.Children.Add(disabled);
        choices = new() { Margin = new(0, 12, 0, 0) };
        AddChoice("Maybe later", "support-maybe-later", SupportChoice.MaybeLater);
        AddChoice("I've supported development", "support-confirm-support", SupportChoice.Supported);
        footer.Children.Add(choices);
        status.Text = "Maybe later: at least 30 days. I've supported development: at least 90 days. Confirmation only changes reminders; it does not verify payment.";
        footer.Children.Add(status);
        Grid.SetRow(footer, 2);
        grid.Children.Add(footer);
        Content = grid;
        // Previewing the key catches Escape before the focused control does; Escape is treated as
        // continuing for free.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Finish(SupportChoice.ContinueFree);
            }
        };
        // The title bar's close button and Alt+F4 continue for free too; a failed save keeps the
        // window open.
        Closing += (_, e) =>
        {
            // Finish sets chosen before it calls Close, so a choice that was already saved is not
            // overwritten with ContinueFree here.
            if (chosen)
                return;
            // chosen is set only after choose returns, so after a failed save the next close
            // attempt tries to save again.
            try { choose(SupportChoice.ContinueFree); chosen = true; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                e.Cancel = true;
                Failure($"Could not save your reminder choice: {error.Message}");
            }
        };
    }

    /// <summary>
    /// Creates an invisible button over a rectangle of the artwork. Its template draws only a
    /// transparent rounded border that turns #8CA5FF on hover or keyboard focus. The template has
    /// no content presenter, so the caption is never drawn and serves only as the accessible name.
    /// </summary>
    void AddClickTarget(string name, string id, Rect bounds, Action clicked)
    {
        var button = new Button
        {
            Content = name,
            Width = bounds.Width,
            Height = bounds.Height,
            Cursor = Cursors.Hand,
            Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">\r\n" +
                "  <Border x:Name=\"Outline\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" Background=\"Transparent\" BorderThickness=\"2\" BorderBrush=\"Transparent\" CornerRadius=\"7\"/>\r\n" +
                "  <ControlTemplate.Triggers>\r\n" +
                "    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Outline\" Property=\"BorderBrush\" Value=\"#8CA5FF\"/></Trigger>\r\n" +
                "    <Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"Outline\" Property=\"BorderBrush\" Value=\"#8CA5FF\"/></Trigger>\r\n" +
                "  </ControlTemplate.Triggers>\r\n" +
                "</ControlTemplate>")
        };
        AutomationProperties.SetName(button, name);
        AutomationProperties.SetAutomationId(button, id);
        Canvas.SetLeft(button, bounds.X);
        Canvas.SetTop(button, bounds.Y);
        button.Click += (_, _) => clicked();
        art.Children.Add(button);
    }

    readonly Canvas art;
    bool changing;
    bool chosen;
    readonly CheckBox disabled;
    readonly WrapPanel choices;

    void ReminderSettingChanged()
    {
        // Reverting the checkbox below raises Checked or Unchecked again, and this flag stops that
        // echo from saving the reverted value.
        if (changing)
        {
            return;
        }
        try
        {
            // The value is saved first, and the message changes only once the save has succeeded.
            setDisabled(disabled.IsChecked == true);
            status.Text = disabled.IsChecked == true
                ? "Payment reminders are turned off."
                : "Payment reminders are enabled; the next reminder is at least 30 days away.";
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            changing = true;
            // After a failed save the checkbox is flipped back to match the stored setting, so a
            // click that checked it ends up unchecked again.
            disabled.IsChecked = disabled.IsChecked != true;
            changing = false;
            Failure($"Could not save your reminder preference: {error.Message}");
        }
    }

    /// <summary>
    /// Adds a footer button that ends the prompt with the given choice through Finish.
    /// </summary>
    void AddChoice(string caption, string id, SupportChoice choice)
    {
        var button = new Button
        {
            Content = caption,
            Padding = new(16, 9, 16, 9),
            Margin = new(0, 0, 10, 8)
        };
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => Finish(choice);
        choices.Children.Add(button);
    }

    /// <summary>
    /// Shows the error in the status line, recolours that line, and forwards the same text to
    /// report.
    /// </summary>
    void Failure(string message)
    {
        status.Text = message;
        status.Foreground = Theme.Brush("#F8A492");
        report(message);
    }

    /// <summary>
    /// Shared by the subscribe hotspot, the button and the hyperlink; failures to start the opener
    /// are shown rather than thrown, and the window stays open.
    /// </summary>
    void OpenStripe()
    {
        try
        {
            openLink(StripeUrl);
            status.Text = "Stripe Checkout opened. After paying, you can choose I've supported development to pause reminders for 90 days.";
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Failure($"Could not open Stripe Checkout: {error.Message}");
        }
    }
    /// <summary>
    /// Saves the choice and closes only if saving succeeded, setting chosen before Close so the
    /// Closing handler does not save again; on an IOException or UnauthorizedAccessException the
    /// window stays open with the error shown.
    /// </summary>
    void Finish(SupportChoice choice)
    {
        try { choose(choice); chosen = true; Close(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Failure($"Could not save your reminder choice: {error.Message}"); }
    }
}
