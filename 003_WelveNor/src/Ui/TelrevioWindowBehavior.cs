using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WelveNor.Ui;

/// <summary>
/// Maximizar / arrastrar ventanas. En Windows el arrastre usa user32; donde user32 no existe
/// (Mono en Linux) sigue el mouse con un timer mientras el botón izquierdo esté apretado.
/// </summary>
public static class TelrevioWindowBehavior
{
    private sealed class State
    {
        public bool AllowMaximize;
    }

    private static readonly ConditionalWeakTable<Form, State> States = new ConditionalWeakTable<Form, State>();

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>Sin handle no hace falta nada: sólo se suscribe a Resize.</summary>
    public static void Attach(Form form, bool resizable, bool allowMaximize)
    {
        if (form == null) return;
        if (!States.TryGetValue(form, out var state))
        {
            state = new State();
            States.Add(form, state);
            form.Resize += (_, _) =>
            {
                if (form.WindowState == FormWindowState.Maximized && !AllowsMaximize(form))
                    form.WindowState = FormWindowState.Normal;
            };
        }
        state.AllowMaximize = allowMaximize;
    }

    private static bool AllowsMaximize(Form form)
    {
        return !States.TryGetValue(form, out var state) || state.AllowMaximize;
    }

    public static void ToggleMaximize(Form form)
    {
        if (form == null || !AllowsMaximize(form)) return;
        form.WindowState = form.WindowState == FormWindowState.Maximized
            ? FormWindowState.Normal
            : FormWindowState.Maximized;
    }

    public static void BeginCaptionDrag(Form form, Point screenPos)
    {
        if (form == null || form.IsDisposed || form.WindowState != FormWindowState.Normal) return;
        try
        {
            NativeCaptionDrag(form);
            return;
        }
        catch (Exception)
        {
            // user32 ausente: arrastre administrado.
        }

        var offset = new Size(screenPos.X - form.Left, screenPos.Y - form.Top);
        var timer = new Timer { Interval = 15 };
        timer.Tick += (_, _) =>
        {
            if (form.IsDisposed || (Control.MouseButtons & MouseButtons.Left) == 0)
            {
                timer.Dispose();
                return;
            }
            var p = Control.MousePosition;
            form.Location = new Point(p.X - offset.Width, p.Y - offset.Height);
        };
        timer.Start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void NativeCaptionDrag(Form form)
    {
        const int WmNcLButtonDown = 0xA1;
        const int HtCaption = 2;
        ReleaseCapture();
        SendMessage(form.Handle, WmNcLButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
    }
}

/// <summary>
/// Escala px lógicos (96 DPI) al DPI del control. Control.DeviceDpi no existe en el WinForms de
/// Mono (falla al compilar el método en JIT), así que se lee en un método aparte; si falla se usa
/// el DPI de pantalla, o 96.
/// </summary>
public static class TelrevioDpi
{
    private static bool _noDeviceDpi;
    private static float _screenDpi;

    public static int Scale(Control context, int px) => (int)Math.Round(px * Dpi(context) / 96f);

    public static float Scale(Control context, float v) => v * Dpi(context) / 96f;

    private static float Dpi(Control context)
    {
        if (context != null && !_noDeviceDpi)
        {
            try
            {
                int dpi = ReadDeviceDpi(context);
                if (dpi > 0) return dpi;
            }
            catch (Exception)
            {
                _noDeviceDpi = true;
            }
        }
        return ScreenDpi();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int ReadDeviceDpi(Control context) => context.DeviceDpi;

    private static float ScreenDpi()
    {
        if (_screenDpi > 0) return _screenDpi;
        try
        {
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
                _screenDpi = g.DpiX;
        }
        catch (Exception)
        {
        }
        if (_screenDpi <= 0) _screenDpi = 96f;
        return _screenDpi;
    }
}
