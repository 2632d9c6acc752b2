using System;
using System.Windows.Forms;

namespace WelveNor.Ui;

/// <summary>
/// Smooth cross-fade between the splash loader and the main POS shell.
/// </summary>
internal static class SalonStartupTransition
{
    private const int FrameMs = 16;
    private const int DurationMs = 320;

    public static void FadeOutAndClose(Form loadingForm, Action onComplete)
    {
        if (loadingForm == null || loadingForm.IsDisposed)
        {
            onComplete?.Invoke();
            return;
        }

        // 320 / 16 gives 20 frames, about a third of a second at the timer's resolution.
        int frames = Math.Max(1, DurationMs / FrameMs);
        int step = 0;
        var timer = new Timer { Interval = FrameMs };
        // The timer stops and disposes itself on its final tick, and onComplete runs on the UI
        // thread.
        timer.Tick += (_, __) =>
        {
            step++;
            float t = Math.Min(1f, step / (float)frames);
            // Opacity stays at or above 0.01 while fading.
            loadingForm.Opacity = Math.Max(0.01, 1f - EaseOutCubic(t));

            if (t >= 1f)
            {
                timer.Stop();
                timer.Dispose();
                // Opacity is restored to 1 after onComplete, so a form that onComplete closes is
                // not shown again at full opacity. This method does not close or hide the form.
                onComplete?.Invoke();
                if (!loadingForm.IsDisposed)
                    loadingForm.Opacity = 1.0;
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Sets the form fully transparent right away, so call it before the form is first shown to
    /// avoid a flash.
    /// </summary>
    public static void FadeIn(Form form, Action onComplete)
    {
        if (form == null || form.IsDisposed)
        {
            onComplete?.Invoke();
            return;
        }

        form.Opacity = 0.0;
        int frames = Math.Max(1, DurationMs / FrameMs);
        int step = 0;
        var timer = new Timer { Interval = FrameMs };
        timer.Tick += (_, __) =>
        {
            step++;
            float t = Math.Min(1f, step / (float)frames);
            form.Opacity = EaseOutCubic(t);

            if (t >= 1f)
            {
                timer.Stop();
                timer.Dispose();
                form.Opacity = 1.0;
                onComplete?.Invoke();
            }
        };
        timer.Start();
    }

    private static float EaseOutCubic(float t)
    {
        if (t <= 0f)
            return 0f;
        if (t >= 1f)
            return 1f;
        float p = 1f - t;
        // Cubic ease-out: fast at first, slowing near the end. For example, t = 0.5 gives 0.875.
        return 1f - p * p * p;
    }
}
