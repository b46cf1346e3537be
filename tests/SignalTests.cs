namespace TViewAlertsCopier.Tests;

public class SignalTests
{
    [Fact]
    public void ParsesQuantityAndSide()
    {
        Assert.True(Signal.TryParse("{\"quantity\":\"5\",\"data\":\"sell\"}", out var signal, out _));
        Assert.Equal(new Signal(5m, "SELL"), signal);
        Assert.True(Signal.TryParse("{\"quantity\":0.25,\"data\":\"BUY\"}", out signal, out _));
        Assert.Equal("0.25", signal.QuantityText);
    }

    [Theory]
    [InlineData("not-json")]
    [InlineData("[]")]
    [InlineData("{}")]
    [InlineData("{\"quantity\":0,\"data\":\"buy\"}")]
    [InlineData("{\"quantity\":\"1,5\",\"data\":\"buy\"}")]
    [InlineData("{\"quantity\":true,\"data\":\"buy\"}")]
    [InlineData("{\"quantity\":1,\"data\":\"close\"}")]
    [InlineData("{\"quantity\":1,\"data\":\"buy\",\"DATA\":\"sell\"}")]
    public void RejectsUnclearSignals(string text)
    {
        Assert.False(Signal.TryParse(text, out _, out var error));
        Assert.NotEmpty(error);
    }
}
