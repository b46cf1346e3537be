using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace TViewAlertsCopier;

internal static class SignalSender
{
    /// <summary>
    /// Time for the target to apply the typed value, or the click, and repaint.
    /// </summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Every check comes before the step it guards: both targets before QTY is touched, the typed
    /// value and an unmoved side before the click. Returns when the click was sent.
    /// </summary>
    internal static async Task<DateTimeOffset> SendAsync(Signal signal, TargetBinding qty, TargetBinding side, CancellationToken token)
    {
        // UI Automation calls block, and against this very process they need its UI thread free.
        var (quantity, before) = await Task.Run(() => (qty.Resolve(token, true), side.Resolve(token, true)), token).ConfigureAwait(false);
        await Task.Run(() => Enter(quantity, signal.QuantityText, token), token).ConfigureAwait(false);
        await Task.Delay(Settle, token).ConfigureAwait(false);
        var after = await Task.Run(() =>
        {
            Confirm(quantity, signal.QuantityText);
            return side.Resolve(token, false);
        }, token).ConfigureAwait(false);
        if (after.Screen.X != before.Screen.X || after.Screen.Y != before.Screen.Y)
            throw new InvalidOperationException($"The {signal.Side} target moved while QTY was entered. Nothing was clicked.");
        await TargetMouse.ClickAtAsync(side.Window, after.Screen, token).ConfigureAwait(false);
        var sent = DateTimeOffset.Now;
        // The target handles the click from its own queue; the next signal must not change QTY
        // before then. Not cancellable: the click is already sent and must be reported as sent.
        await Task.Delay(Settle, CancellationToken.None).ConfigureAwait(false);
        return sent;
    }

    private static void Enter(ResolvedTarget quantity, string text, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try { ((ValuePattern)quantity.Element.GetCurrentPattern(ValuePattern.Pattern)).SetValue(text); }
        catch (Exception error) when (error is ElementNotAvailableException or ElementNotEnabledException or COMException or ArgumentException)
        {
            throw new InvalidOperationException("QTY refused the value " + text + ": " + error.Message, error);
        }
    }

    /// <summary>
    /// A field that reformats, limits or resets the value would make the order differ from the
    /// signal, so only the exact text passes.
    /// </summary>
    private static void Confirm(ResolvedTarget quantity, string text)
    {
        string value;
        try { value = ((ValuePattern)quantity.Element.GetCurrentPattern(ValuePattern.Pattern)).Current.Value; }
        catch (Exception error) when (error is ElementNotAvailableException or COMException)
        {
            throw new InvalidOperationException("QTY could not be read back: " + error.Message, error);
        }
        if (value != text)
            throw new InvalidOperationException($"QTY shows \"{value}\" instead of {text}. Nothing was clicked.");
    }
}
