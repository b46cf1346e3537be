using System.Globalization;
using System.Text.Json;

namespace TViewAlertsCopier;

/// <summary>
/// An order signal read from an alert message such as {"quantity":"5","data":"buy"}.
/// </summary>
internal sealed record Signal(decimal Quantity, string Side)
{
    internal string QuantityText => Quantity.ToString(CultureInfo.InvariantCulture);

    internal static bool TryParse(string text, out Signal signal, out string error)
    {
        signal = new(0, "");
        JsonElement? quantity = null, side = null;
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return Fail("The alert message is not a JSON object.", out error);
            // A key repeated in any letter case makes the intended value unclear, so it is refused
            // rather than resolved by order.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    return Fail($"The key \"{property.Name}\" is repeated.", out error);
                if (property.Name.Equals("quantity", StringComparison.OrdinalIgnoreCase))
                    quantity = property.Value.Clone();
                else if (property.Name.Equals("data", StringComparison.OrdinalIgnoreCase))
                    side = property.Value.Clone();
            }
        }
        catch (JsonException)
        {
            return Fail("The alert message is not JSON.", out error);
        }
        if (quantity is null || side is null)
            return Fail("The alert message needs both \"quantity\" and \"data\".", out error);
        // Only a plain invariant decimal is read from a string, so "1,5" is not taken as 15.
        decimal amount = 0;
        var parsed = quantity.Value.ValueKind switch
        {
            JsonValueKind.Number => quantity.Value.TryGetDecimal(out amount),
            JsonValueKind.String => decimal.TryParse(quantity.Value.GetString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount),
            _ => false
        };
        if (!parsed || amount <= 0)
            return Fail("The quantity must be a number above zero.", out error);
        var sideText = side.Value.ValueKind == JsonValueKind.String ? side.Value.GetString()!.ToUpperInvariant() : "";
        if (sideText is not ("BUY" or "SELL"))
            return Fail("The data must be \"buy\" or \"sell\".", out error);
        signal = new(amount, sideText);
        error = "";
        return true;
    }

    private static bool Fail(string message, out string error)
    {
        error = message;
        return false;
    }
}
