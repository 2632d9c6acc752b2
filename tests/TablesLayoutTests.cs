// Tables setup, floor editing and the widget layout as SalonForm joins them: TablesSetupForm and
// SalonTablesFloorPanel through the real TablesApi → TaldeNex → cloud stand-in (TaldeNexFixture),
// the widget layout through SalonLayoutStore (layout.json in this user's config folder, kept
// aside and put back).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Storage;
using WelveNor.Forms;
using WelveNor.Ui;
using Xunit;

public class TablesLayoutTests : IClassFixture<TaldeNexFixture>
{
    private readonly TaldeNexFixture _f;

    public TablesLayoutTests(TaldeNexFixture f)
    {
        _f = f;
    }

    [Fact]
    public void Tables_setup_creates_numbered_tables_in_a_zone_and_manages_zones_at_the_cloud()
    {
        using (var setup = new TablesSetupForm(_f.Client(), TaldeNexFixture.Rid))
        {
            SalonRun.Call(setup, "ReloadAreas");
            SalonRun.Field<TextBox>(setup, "_quickAreaName").Text = "Terraza";
            SalonRun.Field<NumericUpDown>(setup, "_quickCount").Value = 3;
            SalonRun.Call(setup, "OnQuickCreate", null, EventArgs.Empty);
            Assert.Equal("Listo: 3 mesa(s) creada(s).", SalonRun.Field<Label>(setup, "_quickStatus").Text);
            // Numbering goes on after the highest number of every zone (Patio ends at 22).
            var terraza = Cloud().Single(a => a.Name == "Terraza");
            Assert.Equal(new[] { "23", "24", "25" }, terraza.Tables.Select(t => t.Number).OrderBy(n => n));

            // A second run with the same name adds to that zone instead of making another one;
            // shown modal, as the main window shows it, the dialog stays open after it.
            var stayedOpen = false;
            SalonRun.Answer<TablesSetupForm>(d =>
            {
                SalonRun.Call(d, "OnQuickCreate", null, EventArgs.Empty);
                SalonRun.Answer<TablesSetupForm>(still =>
                {
                    stayedOpen = true;
                    SalonRun.Find<TelrevioButton>(still).Single(b => b.Text == "Listo").PerformClick();
                });
            });
            Assert.Equal(DialogResult.OK, setup.ShowDialog());
            Assert.True(stayedOpen);
            Assert.Equal(6, Cloud().Single(a => a.Name == "Terraza").Tables.Count);
        }

        var api = new TablesApi(_f.Client(), TaldeNexFixture.Rid);
        var zone = api.FindAreaByName("terraza ");
        api.CreateTable(zone.Id, "T1", 2);
        api.DeleteTable(zone.Tables.First().Id);
        api.UpdateArea(zone.Id, "Vereda");
        var vereda = Cloud().Single(a => a.Id == zone.Id);
        Assert.Equal("Vereda", vereda.Name);
        Assert.Equal(6, vereda.Tables.Count);
        Assert.Contains(vereda.Tables, t => t.Number == "T1");
        api.DeleteArea(zone.Id);
        Assert.DoesNotContain(Cloud(), a => a.Id == zone.Id);
    }

    [Fact]
    public void A_dragged_table_keeps_its_position_after_a_reload()
    {
        var floorApi = new FloorApi(_f.Client(), TaldeNexFixture.Rid);
        var data = TaldeNexFixture.Until(() => floorApi.FetchDesktopBootstrap(), d => d.Areas.Count > 0);
        var panel = new SalonTablesFloorPanel(new TablesApi(_f.Client(), TaldeNexFixture.Rid), null);
        panel.SetData(data.Areas, new Dictionary<string, TableSessionInfo>(), null);
        var table = data.Areas.SelectMany(a => a.Tables).Single(t => t.Id == "t-s2");

        // The canvas reports the dropped centre in percent; leaving "Editar" saves at once.
        SalonRun.Call(panel, "ToggleEditMode");
        SalonRun.Call(panel, "OnCanvasPositionChanged", table, 33.4, 61.6);
        SalonRun.Call(panel, "ToggleEditMode");

        var reloaded = floorApi.FetchDesktopBootstrap().Areas.SelectMany(a => a.Tables).Single(t => t.Id == "t-s2");
        Assert.Equal((33.0, 62.0), (reloaded.PositionX, reloaded.PositionY));
        var atCloud = Cloud().SelectMany(a => a.Tables).Single(t => t.Id == "t-s2");
        Assert.Equal((33.0, 62.0), (atCloud.PositionX, atCloud.PositionY));
    }

    [Fact]
    public void Plan_view_grows_busy_tiles_skips_tables_without_id_and_shows_renamed_zones_and_tables()
    {
        var area = new TableAreaInfo
        {
            Id = "a1",
            Name = "Salón",
            Tables = new List<TableInfo>
            {
                new TableInfo { Id = "t1", Number = "1", Status = "AVAILABLE", PositionX = 20, PositionY = 30 },
                new TableInfo { Id = "t2", Number = "2", Status = "OCCUPIED", PositionX = 50, PositionY = 30 },
                new TableInfo { Number = "3", Status = "AVAILABLE", PositionX = 80, PositionY = 30 }
            }
        };
        var sessions = new Dictionary<string, TableSessionInfo> { { "t2", new TableSessionInfo { Id = "s2", TableId = "t2", Total = 6900 } } };
        var panel = new SalonTablesFloorPanel(new TablesApi(_f.Client(), TaldeNexFixture.Rid), null);

        panel.SetData(new List<TableAreaInfo> { area }, sessions, null);

        var tiles = SalonRun.Find<TableTileControl>(panel).Where(t => t.Parent is SalonTablesCanvasPanel).ToDictionary(t => t.TableNumber);
        Assert.Equal(new[] { "1", "2" }, tiles.Keys.OrderBy(k => k));
        Assert.Equal(new System.Drawing.Size(76, 62), tiles["1"].Size);
        Assert.Equal(new System.Drawing.Size(88, 74), tiles["2"].Size);

        // A reload with the zone renamed and table 1 renumbered shows both on the reused tile.
        var renumbered = new TableInfo { Id = "t1", Number = "1A", Status = "AVAILABLE", PositionX = 20, PositionY = 30 };
        panel.SetData(new List<TableAreaInfo> { new TableAreaInfo { Id = "a1", Name = "Vereda", Tables = new List<TableInfo> { renumbered } } }, sessions, null);
        Assert.Equal("Vereda", ((TableAreaInfo)SalonRun.Find<ComboBox>(panel).First().SelectedItem).Name);
        Assert.Same(tiles["1"], SalonRun.Find<TableTileControl>(panel).Single(t => t.Parent is SalonTablesCanvasPanel));
        Assert.Equal("1A", tiles["1"].TableNumber);
    }

    [Fact]
    public void A_moved_widget_is_saved_in_layout_json_and_restored_at_the_next_start()
    {
        WithLayoutFileAside(() =>
        {
            using (var salon = new SalonForm(SalonRun.Auth(_f.Login, _f.BaseUrl)))
            {
                var tables = SalonRun.Find<SalonFloatingWidget>(salon).Single(w => w.Key == "tables");
                tables.Bounds = new System.Drawing.Rectangle(100, 80, 400, 300);
                SalonRun.Call(salon, "OnWidgetLayoutChanged", tables, EventArgs.Empty);
            }

            var saved = SalonLayoutStore.Load().Single(b => b.Key == "tables");
            Assert.Equal((100, 80, 400, 300), (saved.X, saved.Y, saved.Width, saved.Height));

            using (var salon = new SalonForm(SalonRun.Auth(_f.Login, _f.BaseUrl)))
            {
                var tables = SalonRun.Find<SalonFloatingWidget>(salon).Single(w => w.Key == "tables");
                Assert.Equal(new System.Drawing.Rectangle(100, 80, 400, 300), tables.Bounds);
            }
        });
    }

    [Fact]
    public void Layout_tools_export_import_back_and_reset()
    {
        WithLayoutFileAside(() =>
        {
            var file = Path.Combine(Path.GetTempPath(), "layout-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                using (var salon = new SalonForm(SalonRun.Auth(_f.Login, _f.BaseUrl)))
                {
                    var tables = SalonRun.Find<SalonFloatingWidget>(salon).Single(w => w.Key == "tables");
                    var moved = new System.Drawing.Rectangle(100, 80, 400, 300);
                    tables.Bounds = moved;
                    SalonRun.Call(salon, "OnWidgetLayoutChanged", tables, EventArgs.Empty);
                    LayoutTool(salon, "Exportar layout…", file);
                    Assert.True(File.Exists(file));
                    LayoutTool(salon, "Restaurar disposición por defecto", null);
                    Assert.Null(SalonLayoutStore.Load());
                    Assert.NotEqual(moved, tables.Bounds);

                    LayoutTool(salon, "Importar layout…", file);
                    Assert.Equal(moved, tables.Bounds);
                    Assert.Equal(100, SalonLayoutStore.Load().Single(b => b.Key == "tables").X);

                    // A file with fewer than three widgets is refused with a message for the user.
                    SalonLayoutStore.ExportTo(file, new[] { new SalonWidgetBounds { Key = "tables", Nx = 0.1m } });
                    string warning = null;
                    SalonRun.Answer<Form>(box => { warning = SalonRun.Field<string>(box, "msgbox_text"); box.Close(); }, SalonRun.IsMessageBox);
                    LayoutTool(salon, "Importar layout…", file);
                    Assert.Equal("El layout debe incluir al menos 3 widgets.", warning);
                }
            }
            finally
            {
                File.Delete(file);
            }
        });
    }

    /// <summary>Ctrl+Shift+L, the tools dialog's button and, for export/import, the file dialog answered with the file.</summary>
    private static void LayoutTool(SalonForm salon, string button, string file)
    {
        SalonRun.Answer<SalonLayoutToolsDialog>(d => SalonRun.Find<TelrevioButton>(d).Single(b => b.Text == button).PerformClick());
        if (file != null)
            SalonRun.Answer<Form>(form =>
            {
                var dialog = SalonRun.Field<FileDialog>(form, "owner");
                SalonRun.Field<ComboBox>(dialog, "fileNameComboBox").Text = file;
                SalonRun.Field<Button>(dialog, "openSaveButton").PerformClick();
            }, f => f.GetType().Name == "DialogForm");
        SalonRun.Key(salon, Keys.Control | Keys.Shift | Keys.L);
    }

    private IList<TableAreaInfo> Cloud()
    {
        return new TablesApi(_f.CloudClient(), TaldeNexFixture.Rid).ListAreasWithTables();
    }

    private static void WithLayoutFileAside(Action body)
    {
        var path = Path.Combine(DesktopConfig.ConfigDirectory, "layout.json");
        var before = File.Exists(path) ? File.ReadAllBytes(path) : null;
        SalonLayoutStore.Clear();
        try
        {
            body();
        }
        finally
        {
            SalonLayoutStore.Clear();
            if (before != null)
                File.WriteAllBytes(path, before);
        }
    }
}
