using SynoVo.App;
using SynoVo.Core;
using SynoVo.Net;

namespace SynoVo.Tests;

public sealed class AppModelTests
{
    [Fact]
    public void UseRecentFillsTheFormattedIdAndAlias()
    {
        var model = new MainModel("111-222-333") { PartnerId = "12-34" };
        Assert.False(model.HasValidPartner);
        model.UseRecent(new RecentSession("987654321", "Dom", "", DateTimeOffset.UtcNow, "control"));
        Assert.Equal(("987-654-321", "Dom", true), (model.PartnerId, model.Alias, model.HasValidPartner));
    }

    [Fact]
    public void UnattendedAccessNeedsConfirmationOnlyToTurnOn()
    {
        var model = new SettingsModel(new AppSettings());
        Assert.Throws<InvalidOperationException>(() => model.SetUnattended(true, false));
        model.SetUnattended(true, true);
        Assert.True(model.Unattended);
        model.SetUnattended(false, false);
        Assert.False(model.Unattended);
    }

    [Theory]
    [InlineData(300, 800, true, true, 0.25, 1)]
    [InlineData(300, 800, false, false, 0.25, 2)]
    [InlineData(-10, 100, true, true, 0, 0.25)]
    public void PointerMappingClampsOrRejects(double x, double y, bool clamp, bool valid, double expectedX, double expectedY)
    {
        Assert.Equal(valid, PointerMapping.TryNormalize(x, y, 1200, 400, clamp, out var nx, out var ny));
        Assert.Equal((expectedX, expectedY), (nx, ny));
        Assert.False(PointerMapping.TryNormalize(1, 1, 0, 400, true, out _, out _));
    }

    [Fact]
    public void OverlayShowsTheNoticeUntilDisconnected()
    {
        var overlay = new OverlayModel(ConnectionNotice.Create("Ania", "123456789"));
        Assert.Equal(("Ania ogląda ten ekran", "ID 123-456-789", true), (overlay.Title, overlay.Secondary, overlay.Visible));
        overlay.Disconnect();
        Assert.False(overlay.Visible);
    }

    [Theory]
    [InlineData(SessionPathKind.Direct, "Bezpośrednio")]
    [InlineData(SessionPathKind.Relay, "Przez serwer")]
    public void SessionBarNamesThePath(SessionPathKind path, string label) =>
        Assert.Equal(label, SessionBar.PathLabel(path));
}
