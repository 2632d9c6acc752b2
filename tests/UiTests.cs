using System.Collections.Generic;
using System.Windows.Forms;
using Telrevio.Salon.Core.Storage;
using WelveNor.Ui;
using Xunit;

public class UiTests
{
    /// <summary>
    /// F1 on a table whose unpaid items include a cancelled one: the whole bill is charged (no
    /// item list sent) and the table closes, instead of being treated as a partial charge.
    /// </summary>
    [Fact]
    public void Quick_charge_with_a_cancelled_item_closes_the_whole_table()
    {
        var closeBodies = new List<string>();
        const string session = "{\"session\":{\"id\":\"s1\",\"status\":\"open\",\"table\":{\"number\":\"4\"},\"total\":1500,\"items\":[" +
            "{\"id\":\"a\",\"name\":\"Milanesa\",\"quantity\":1,\"unitPrice\":1500,\"subtotal\":1500,\"kitchenStatus\":\"SENT\"}," +
            "{\"id\":\"b\",\"name\":\"Flan\",\"quantity\":1,\"unitPrice\":900,\"subtotal\":900,\"kitchenStatus\":\"cancelled\"}]}}";
        using (var server = new CoreTests.Loopback((req, body) =>
        {
            var path = req.Url.AbsolutePath;
            if (path.EndsWith("/floor/sessions/s1")) return (200, session);
            if (path.EndsWith("/menu")) return (200, "{\"categories\":[]}");
            if (path.EndsWith("/close-preview")) return (200, "{\"subtotal\":1500,\"total\":1500}");
            if (path.EndsWith("/close")) { lock (closeBodies) closeBodies.Add(body); return (200, "{\"ok\":true}"); }
            return (404, "{\"message\":\"no\"}");
        }))
        using (var owner = new Form())
        {
            var auth = new AuthSession { Token = "t", RestaurantId = "r1", ServerBaseUrl = server.Url };
            var workspace = new SalonSessionWorkspace(auth, new Panel(), new Panel(), owner, null);
            var closed = false;
            workspace.SessionClosed += (s, e) => closed = true;
            workspace.LoadSession("s1");
            Assert.True(workspace.HasSession);

            Assert.True(workspace.TryQuickInternalCharge(null));

            Assert.True(closed);
            Assert.Single(closeBodies);
            Assert.DoesNotContain("itemIds", closeBodies[0]);
            Assert.False(workspace.HasSession);
        }
    }
}
