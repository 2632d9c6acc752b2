/*
 * Checks window parts without the full backend: a quick charge against a small loopback HTTP
 * handler, the layout of scrolled panels, and how table tiles are reused or disposed when table
 * data is reloaded. Each test builds its controls directly and reads their state or their
 * properties afterwards. The layout test runs Application.DoEvents after each change so the
 * pending layout runs before the tile positions are read.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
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
        // The close handler adds each request body here under a lock; the test reads the list only
        // after the charge call has returned.
        var closeBodies = new List<string>();
        // The session total is 1500, the Milanesa alone: the Flan's 900 is cancelled, so the whole
        // bill and the live items come to the same amount. A quick charge must still close the
        // whole table rather than close by item ids.
        const string session = "{\"session\":{\"id\":\"s1\",\"status\":\"open\",\"table\":{\"number\":\"4\"},\"total\":1500,\"items\":[" +
            "{\"id\":\"a\",\"name\":\"Milanesa\",\"quantity\":1,\"unitPrice\":1500,\"subtotal\":1500,\"kitchenStatus\":\"SENT\"}," +
            "{\"id\":\"b\",\"name\":\"Flan\",\"quantity\":1,\"unitPrice\":900,\"subtotal\":900,\"kitchenStatus\":\"cancelled\"}]}}";
        using (var server = new CoreTests.Loopback((req, body) =>
        {
            // Requests are answered by the end of their path; any path not listed gets a 404 with
            // a message body.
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
            // Loads s1 from the handler above; HasSession confirms that the session JSON was
            // taken.
            workspace.LoadSession("s1");
            Assert.True(workspace.HasSession);

            // The quick charge must report success, close the table and send exactly one close
            // request.
            Assert.True(workspace.TryQuickInternalCharge(null));

            Assert.True(closed);
            Assert.Single(closeBodies);
            // A close body without itemIds charges the whole bill rather than a chosen set of
            // items.
            Assert.DoesNotContain("itemIds", closeBodies[0]);
            Assert.False(workspace.HasSession);
        }
    }

    /// <summary>
    /// The scrolling panels place their children in view coordinates (content position moved by
    /// the scroll offset): after a scroll, a relayout keeps the content where the scroll bar says,
    /// a far dish focused from the keyboard gets a tile in view, and the last grid row can be
    /// scrolled fully into view.
    /// </summary>
    [Fact]
    public void Scrolled_panels_keep_their_children_under_the_scroll_offset()
    {
        using (var form = new Form { ClientSize = new Size(320, 240) })
        {
            var stack = new TelrevioFormStack { Dock = DockStyle.Fill };
            form.Controls.Add(stack);
            form.Show();
            // Twelve 50-pixel panels (600 pixels plus padding) in a 240-pixel-high form overflow
            // it, so the stack can scroll.
            for (var i = 0; i < 12; i++)
                stack.Controls.Add(new Panel { Height = 50 });
            Application.DoEvents();
            stack.AutoScrollPosition = new Point(0, 200);
            Application.DoEvents();
            var tops = stack.Controls.Cast<Control>().Select(c => c.Top).ToList();
            // A scroll of 200 puts the first child at Padding.Top - 200, its content position
            // moved by the offset.
            Assert.Equal(stack.Padding.Top - 200, tops[0]);
            // A narrower width forces a relayout; the tops must not change, so the relayout has to
            // keep applying the current scroll offset.
            form.ClientSize = new Size(300, 240);
            Application.DoEvents();
            Assert.Equal(tops, stack.Controls.Cast<Control>().Select(c => c.Top));
            form.Controls.Clear();
            stack.Dispose();

            var dishes = new SalonVirtualDishPanel { Dock = DockStyle.Fill };
            form.Controls.Add(dishes);
            var menu = Enumerable.Range(0, 100).Select(i => new MenuDishInfo { Id = "d" + i, Name = "Plato " + i, UnitPrice = 100 }).ToList();
            dishes.SetDishes(menu, 96, false, null);
            Application.DoEvents();
            dishes.ApplyFocusVisual(90, 1);
            var focused = dishes.Controls.OfType<TelrevioDishTile>().SingleOrDefault(t => t.Tag == menu[90]);
            Assert.NotNull(focused);
            Assert.True(dishes.ClientRectangle.Contains(focused.Bounds), focused.Bounds + " outside " + dishes.ClientRectangle);
            // Tiles are expected one row step apart, each step being tile height plus 8 pixels.
            // With two columns, dish 90 is in row 45 and dish 92 sits one step lower, at
            // focused.Top + Height + 8.
            var row90 = 90 / dishes.ColumnCount;
            var tileTops = dishes.Controls.OfType<TelrevioDishTile>().ToDictionary(t => t.Tag, t => t.Top);
            Assert.All(dishes.Controls.OfType<TelrevioDishTile>(), t =>
                Assert.Equal(focused.Top + (menu.IndexOf((MenuDishInfo)t.Tag) / dishes.ColumnCount - row90) * (t.Height + 8), t.Top));
            // At 340 pixels wide the panel has three columns, and each remaining tile, looked up
            // by its dish, must keep the top it had before.
            form.ClientSize = new Size(340, 240);
            Application.DoEvents();
            Application.DoEvents();
            Assert.Equal(3, dishes.ColumnCount);
            Assert.All(dishes.Controls.OfType<TelrevioDishTile>(), t => Assert.Equal(tileTops[t.Tag], t.Top));
            form.Controls.Clear();
            dishes.Dispose();

            var grid = new SalonTablesGridPanel();
            form.Controls.Add(grid);
            // 48 tiles in a 120-pixel-wide grid run far below the visible area.
            form.ClientSize = new Size(120, 240);
            for (var i = 0; i < 48; i++)
                grid.Controls.Add(new TableTileControl { TableNumber = (i + 1).ToString() });
            Application.DoEvents();
            // WinForms clamps this oversized scroll to the largest position allowed, so the last
            // tile has to end inside the client area.
            grid.AutoScrollPosition = new Point(0, 100000);
            Application.DoEvents();
            var last = grid.Controls[grid.Controls.Count - 1];
            Assert.True(last.Bottom <= grid.ClientSize.Height, last.Bounds + " below " + grid.ClientSize);
        }
    }

    /// <summary>
    /// A reload that renumbers a table keeps its grid tile; clicking that tile opens the table as
    /// now loaded, not as it was when the tile was built.
    /// </summary>
    [Fact]
    public void A_reused_grid_tile_opens_the_reloaded_table()
    {
        var panel = new SalonTablesFloorPanel(new TablesApi(new TelrevioApiClient("http://127.0.0.1:9"), "r1"), null);
        // The lookups below take the tile whose parent is the grid panel.
        SalonRun.Call(panel, "ToggleView");
        var first = new TableInfo { Id = "t1", Number = "1", Status = "AVAILABLE", Capacity = 4 };
        panel.SetData(new List<TableAreaInfo> { new TableAreaInfo { Id = "a1", Name = "Salón", Tables = new List<TableInfo> { first } } }, null, null);
        var tile = SalonRun.Find<TableTileControl>(panel).Single(t => t.Parent is SalonTablesGridPanel);

        // Same id t1 with a new number and capacity; the grid must keep the tile it built for the
        // first data.
        var reloaded = new TableInfo { Id = "t1", Number = "1A", Status = "AVAILABLE", Capacity = 6 };
        panel.SetData(new List<TableAreaInfo> { new TableAreaInfo { Id = "a1", Name = "Salón", Tables = new List<TableInfo> { reloaded } } }, null, null);
        Assert.Same(tile, SalonRun.Find<TableTileControl>(panel).Single(t => t.Parent is SalonTablesGridPanel));
        TableInfo opened = null;
        panel.TableSelected += t => opened = t;
        SalonRun.Click(tile);
        // The click must report the reloaded TableInfo object, not the one the tile was first
        // built from.
        Assert.Same(reloaded, opened);
    }

    /// <summary>
    /// Rebinding the floor plan disposes the tiles of tables that left the zone (and all of them
    /// for an empty zone), and keeps the reused ones alive.
    /// </summary>
    [Fact]
    public void Plan_rebind_disposes_the_tiles_it_drops()
    {
        using (var canvas = new SalonTablesCanvasPanel { Size = new Size(400, 300) })
        {
            var t1 = new TableInfo { Id = "t1", Number = "1", Status = "AVAILABLE", PositionX = 20, PositionY = 30 };
            var t2 = new TableInfo { Id = "t2", Number = "2", Status = "AVAILABLE", PositionX = 60, PositionY = 30 };
            canvas.BindArea(new TableAreaInfo { Id = "a1", Tables = new List<TableInfo> { t1, t2 } }, null, null);
            var tiles = canvas.Controls.OfType<TableTileControl>().ToDictionary(t => t.TableNumber);

            // Rebinding area a1 without t2 disposes t2's tile and keeps t1's tile as the only
            // tile.
            canvas.BindArea(new TableAreaInfo { Id = "a1", Tables = new List<TableInfo> { t1 } }, null, null);
            Assert.True(tiles["2"].IsDisposed);
            Assert.False(tiles["1"].IsDisposed);
            Assert.Same(tiles["1"], canvas.Controls.OfType<TableTileControl>().Single());

            // An area with no tables leaves the canvas with no controls and disposes the last
            // tile.
            canvas.BindArea(new TableAreaInfo { Id = "a2", Tables = new List<TableInfo>() }, null, null);
            Assert.Empty(canvas.Controls);
            Assert.True(tiles["1"].IsDisposed);
        }
    }
}
