/*
 * Builds the floating widgets on the canvas, places them from rectangles stored as fractions of
 * the canvas size, and saves their positions when the user moves them. CreateWidgets makes six
 * widgets through AddWidget, which puts each one in `_widgets` and on the canvas and subscribes to
 * its LayoutChanged. Each canvas resize runs ApplyWidgetLayout, which starts from
 * DefaultWidgetLayout for the current size and overrides it with `_widgetLayout`. Moving or
 * resizing a widget saves every widget through CurrentWidgetBounds, which also refreshes
 * `_widgetLayout`. OpenLayoutTools resets, exports or imports that state and then reapplies it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Config;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Widgets flotantes del área de floors: creación, disposición por defecto y la guardada en
    /// este PC (SalonLayoutStore, posiciones normalizadas 0-1 respecto del área).
    /// </summary>
    public sealed partial class SalonForm
    {
        /// <summary>
        /// These keys join each widget to its entry in the default layout, in `_widgetLayout` and
        /// in the saved store, so changing one means a saved entry under the old key stops
        /// applying.
        /// </summary>
        private const string WidgetTables = "tables";
        private const string WidgetSession = "session";
        private const string WidgetMenu = "menu";
        private const string WidgetDelivery = "delivery";
        private const string WidgetCounter = "counter";
        private const string WidgetOperation = "operation";

        /// <summary>
        /// ApplyWidgetLayout and CurrentWidgetBounds walk this list, so only widgets made through
        /// AddWidget are placed or saved.
        /// </summary>
        private readonly List<SalonFloatingWidget> _widgets = new List<SalonFloatingWidget>();
        private SalonFloatingWidget _tablesWidget;
        private SalonFloatingWidget _sessionWidget;
        private SalonFloatingWidget _menuWidget;
        private SalonFloatingWidget _deliveryWidget;
        private SalonFloatingWidget _counterWidget;
        private SalonFloatingWidget _operationWidget;
        /// <summary>
        /// Rectángulo normalizado de los widgets guardados en este PC o movidos por el usuario, por
        /// Key; los demás van a la disposición por defecto del tamaño actual del área.
        /// </summary>
        private readonly Dictionary<string, RectangleF> _widgetLayout = ToWidgetLayout(SalonLayoutStore.Load());

        private void CreateWidgets()
        {
            // The first five widgets get this limit. Only Operation gets its own maximum.
            Size noMax = new Size(4096, 4096);
            _tablesWidget = AddWidget(WidgetTables, "Mesas", "Plano del salón", _floor, SalonViewportConstraints.MinWidgetTables, noMax);
            _sessionWidget = AddWidget(WidgetSession, "Cuenta", string.Empty, _sessionHost, SalonViewportConstraints.MinWidgetSession, noMax);
            _menuWidget = AddWidget(WidgetMenu, "Menú", string.Empty, _menuHost, SalonViewportConstraints.MinWidgetMenu, noMax);
            _deliveryWidget = AddWidget(WidgetDelivery, "Domicilio", "Pedidos a domicilio", _deliveryQueue, SalonViewportConstraints.MinWidgetDelivery, noMax);
            _counterWidget = AddWidget(WidgetCounter, "Mostrador", "Para llevar y comandas", _counterQueue, SalonViewportConstraints.MinWidgetCounter, noMax);
            _operationWidget = AddWidget(WidgetOperation, "Operación", string.Empty, _operation,
                SalonViewportConstraints.MinWidgetOperation, SalonViewportConstraints.MaxWidgetOperation);
            // Su alto es cabecera sin subtítulo + teclado (SalonViewportConstraints.OperationWidgetSize):
            // sin relleno ni agarre, que taparía la tecla Enter.
            _operationWidget.Header.Height = SalonViewportConstraints.PanelHeadHeight;
            _operationWidget.ConfigureChrome(false, Padding.Empty);
            // Every resize turns the fractions back into pixels, so the widgets scale with the
            // canvas.
            _canvas.Resize += delegate { ApplyWidgetLayout(); };
        }

        private SalonFloatingWidget AddWidget(string key, string title, string subtitle, Control content, Size minimum, Size maximum)
        {
            var widget = new SalonFloatingWidget(key, title, subtitle);
            widget.ConfigureResizeLimits(minimum, maximum);
            // The content control goes into Body, under the header that the widget draws.
            widget.Body.Controls.Add(content);
            widget.LayoutChanged += OnWidgetLayoutChanged;
            _canvas.Controls.Add(widget);
            _widgets.Add(widget);
            return widget;
        }

        private void ApplyWidgetLayout()
        {
            Size area = _canvas.ClientSize;
            // A zero-sized canvas, such as before the first layout, would give every widget zero
            // size, so it is skipped.
            if (area.Width <= 0 || area.Height <= 0)
                return;
            var layout = DefaultWidgetLayout(area);
            // A saved or moved entry replaces the default only for its own key. Widgets without
            // one keep the default for the current size.
            foreach (var saved in _widgetLayout)
                layout[saved.Key] = saved.Value;

            foreach (var widget in _widgets)
            {
                RectangleF r;
                // A widget whose key is in neither dictionary is left where it is.
                if (!layout.TryGetValue(widget.Key, out r))
                    continue;
                // For example, X 0.5 on a canvas 1000 px wide gives Left 500, and Width 0.25 gives
                // 250.
                widget.SetBounds(
                    (int)Math.Round(r.X * area.Width),
                    (int)Math.Round(r.Y * area.Height),
                    (int)Math.Round(r.Width * area.Width),
                    (int)Math.Round(r.Height * area.Height));
            }
        }

        private static Dictionary<string, RectangleF> ToWidgetLayout(IList<SalonWidgetBounds> saved)
        {
            var layout = new Dictionary<string, RectangleF>();
            // A null list from the store counts as empty, so every widget uses the default.
            foreach (var b in saved ?? new List<SalonWidgetBounds>())
            {
                // Rows that lack any of the four fractions are dropped, even when they carry pixel
                // values, so that widget falls back to the default.
                if (b.Nx.HasValue && b.Ny.HasValue && b.Nw.HasValue && b.Nh.HasValue)
                    layout[b.Key] = new RectangleF((float)b.Nx.Value, (float)b.Ny.Value, (float)b.Nw.Value, (float)b.Nh.Value);
            }

            return layout;
        }

        /// <summary>
        /// Tres columnas: Mesas arriba con Domicilio y Mostrador debajo; Cuenta; Menú con Operación
        /// abajo a la derecha. Deja el margen de 8 px que respetan los widgets.
        /// </summary>
        private static Dictionary<string, RectangleF> DefaultWidgetLayout(Size area)
        {
            const int m = 8;
            int w = area.Width;
            int h = area.Height;
            // For a 1000×600 area, colA is 420, colB is 700 and tablesBottom is 360. Mesas spans x
            // 8–416, Domicilio x 8–206, Mostrador x 214–416, Cuenta x 424–696 and Menú x 704–992.
            int colA = (int)(w * 0.42);
            int colB = (int)(w * 0.70);
            int tablesBottom = (int)(h * 0.60);
            // Operación keeps this fixed pixel size, anchored at the bottom right. Menú ends 8 px
            // above it, so its fractions shift when the area changes.
            Size op = SalonViewportConstraints.DefaultWidgetOperation;
            var px = new Dictionary<string, Rectangle>
            {
                { WidgetTables, Rectangle.FromLTRB(m, m, colA - m / 2, tablesBottom - m / 2) },
                { WidgetDelivery, Rectangle.FromLTRB(m, tablesBottom + m / 2, colA / 2 - m / 2, h - m) },
                { WidgetCounter, Rectangle.FromLTRB(colA / 2 + m / 2, tablesBottom + m / 2, colA - m / 2, h - m) },
                { WidgetSession, Rectangle.FromLTRB(colA + m / 2, m, colB - m / 2, h - m) },
                { WidgetMenu, Rectangle.FromLTRB(colB + m / 2, m, w - m, h - m - op.Height - m) },
                { WidgetOperation, new Rectangle(w - m - op.Width, h - m - op.Height, op.Width, op.Height) },
            };
            // Pixels become fractions so defaults and saved entries share one form.
            // ApplyWidgetLayout multiplies them back by the area.
            return px.ToDictionary(
                p => p.Key,
                p => new RectangleF(p.Value.X / (float)w, p.Value.Y / (float)h, p.Value.Width / (float)w, p.Value.Height / (float)h));
        }

        /// <summary>Tras mover o redimensionar un widget se guarda la disposición de todos.</summary>
        private void OnWidgetLayoutChanged(object sender, EventArgs e)
        {
            // With a zero width or height, the divisions in CurrentWidgetBounds would give
            // Infinity or NaN fractions, so nothing is saved.
            if (_canvas.ClientSize.Width > 0 && _canvas.ClientSize.Height > 0)
                SalonLayoutStore.Save(CurrentWidgetBounds());
        }

        /// <summary>Posición actual de cada widget, en píxeles y normalizada respecto del área.</summary>
        private List<SalonWidgetBounds> CurrentWidgetBounds()
        {
            Size area = _canvas.ClientSize;
            var rows = new List<SalonWidgetBounds>();
            foreach (var w in _widgets)
            {
                var r = new RectangleF(
                    w.Left / (float)area.Width,
                    w.Top / (float)area.Height,
                    w.Width / (float)area.Width,
                    w.Height / (float)area.Height);
                // After the first save, every widget has an entry here, so later resizes scale the
                // user's layout instead of the default.
                _widgetLayout[w.Key] = r;
                // Rows keep both pixels and fractions rounded to 4 decimals, but ToWidgetLayout
                // reads back only the fractions.
                rows.Add(new SalonWidgetBounds
                {
                    Key = w.Key,
                    X = w.Left,
                    Y = w.Top,
                    Width = w.Width,
                    Height = w.Height,
                    Nx = Math.Round((decimal)r.X, 4),
                    Ny = Math.Round((decimal)r.Y, 4),
                    Nw = Math.Round((decimal)r.Width, 4),
                    Nh = Math.Round((decimal)r.Height, 4)
                });
            }

            return rows;
        }

        /// <summary>
        /// Herramientas de disposición (barra lateral «Disposición», Ctrl+Shift+L): restaurar la
        /// disposición por defecto, exportarla a un archivo o importarla de otro PC.
        /// </summary>
        private void OpenLayoutTools()
        {
            SalonLayoutToolAction action;
            using (var dialog = new SalonLayoutToolsDialog())
            {
                // The dialog result is not checked. Only SelectedAction decides, and any other
                // action skips all three branches and just reapplies the layout.
                dialog.ShowDialog(this);
                action = dialog.SelectedAction;
            }

            try
            {
                if (action == SalonLayoutToolAction.Reset)
                {
                    // Once both the store and the memory are empty, ApplyWidgetLayout falls back
                    // fully to the default layout.
                    SalonLayoutStore.Clear();
                    _widgetLayout.Clear();
                }
                else if (action == SalonLayoutToolAction.Export)
                {
                    using (var save = new SaveFileDialog { Filter = "Layout (*.json)|*.json", FileName = "layout-salon.json" })
                    {
                        // CurrentWidgetBounds also rewrites `_widgetLayout` with the current
                        // positions before the file is written.
                        if (save.ShowDialog(this) == DialogResult.OK)
                            SalonLayoutStore.ExportTo(save.FileName, CurrentWidgetBounds());
                    }
                }
                else if (action == SalonLayoutToolAction.Import)
                {
                    using (var open = new OpenFileDialog { Filter = "Layout (*.json)|*.json" })
                    {
                        // Cancelling returns before ApplyWidgetLayout, and nothing has changed.
                        if (open.ShowDialog(this) != DialogResult.OK)
                            return;
                        var imported = SalonLayoutStore.ImportFrom(open.FileName);
                        // The imported rows are saved as this PC's layout before they are merged
                        // into memory.
                        SalonLayoutStore.Save(imported);
                        // Entries are merged rather than replacing the dictionary, so widgets
                        // missing from the file keep their current rectangles.
                        foreach (var entry in ToWidgetLayout(imported))
                            _widgetLayout[entry.Key] = entry.Value;
                    }
                }

                ApplyWidgetLayout();
            }
            catch (Exception ex)
            {
                // An error from the store or a file is shown as a warning, and the layout is not
                // reapplied.
                MessageBox.Show(this, ex.Message, "Disposición", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
