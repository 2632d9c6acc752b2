/*
 * Builds a standard dialog tree and exposes its parts. The tree is a padded background root
 * holding a rounded card, and the card's body panel holds a form stack, or content that replaces
 * it, above an optional button footer. An optional hero header is docked on top of the card.
 * Create builds everything, and Mount then adds Root to a form and hooks the form's Shown and
 * Resize events. The body's children are placed by RelayoutBody instead of by docking: the footer
 * is pinned to the bottom and the main content fills the rest. The layout reruns on body resize,
 * on form Shown and Resize, and after each content or footer change.
 */
using System;
using System.Windows.Forms;

namespace WelveNor.Ui;

public sealed class TelrevioDialogShell
{
    /// <summary>
    /// Assigned only by Create. A shell made with the default constructor leaves these null, which
    /// is why Mount and the body methods check for null.
    /// </summary>
    public Control Root { get; private set; } = null!;
    public TelrevioCardPanel Card { get; private set; } = null!;
    public TelrevioFormStack Stack { get; private set; } = null!;
    /// <summary>
    /// Footer stays null when neither button text is given; Hero stays null when there is no hero
    /// title.
    /// </summary>
    public TelrevioDialogFooter? Footer { get; private set; }
    public TelrevioDialogHero? Hero { get; private set; }
    public Panel Body { get; private set; } = null!;

    public static TelrevioDialogShell Create(string sectionTitle)
    {
        return Create(sectionTitle, null, null, null, null);
    }

    public static TelrevioDialogShell Create(
        string sectionTitle,
        string? heroTitle,
        string? heroSubtitle,
        string? cancelText = null,
        string? primaryText = null)
    {
        return Create(sectionTitle, heroTitle, heroSubtitle, cancelText, primaryText, TelrevioButtonVariant.Primary, false);
    }

    public static TelrevioDialogShell Create(
        string sectionTitle,
        string? heroTitle,
        string? heroSubtitle,
        string? secondaryText,
        string? primaryText,
        TelrevioButtonVariant primaryVariant,
        bool cashAccent)
    {
        var shell = new TelrevioDialogShell();
        // The hero depends only on the title: a subtitle with no title shows no header.
        var hasHero = !string.IsNullOrEmpty(heroTitle);
        // One button text is enough for a footer; the missing one falls back to "Cancelar" or
        // "Confirmar".
        var hasFooter = !string.IsNullOrEmpty(secondaryText) || !string.IsNullOrEmpty(primaryText);

        shell.Root = new SalonBackgroundPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(14)
        };

        // With a hero the card has no padding, so the header runs edge to edge and Body supplies
        // the inner padding instead; without a hero the card pads by 20.
        shell.Card = new TelrevioCardPanel
        {
            Dock = DockStyle.Fill,
            ShowBorder = true,
            ShowShadow = true,
            CornerRadius = TelrevioTheme.CornerRadiusLarge,
            Padding = hasHero ? Padding.Empty : new Padding(20)
        };

        shell.Body = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = TelrevioTheme.CardBg,
            Padding = hasHero ? new Padding(20, 16, 20, 12) : new Padding(0)
        };

        shell.Stack = new TelrevioFormStack();
        if (!string.IsNullOrEmpty(sectionTitle))
        {
            shell.Stack.AddSectionTitle(sectionTitle);
        }

        shell.Body.Controls.Add(shell.Stack);

        if (hasFooter)
        {
            shell.Footer = new TelrevioDialogFooter(secondaryText ?? "Cancelar", primaryText ?? "Confirmar", primaryVariant);
            shell.Body.Controls.Add(shell.Footer);
        }

        // Body is resized by the card's docking, so this keeps the footer and content bounds in
        // step with it.
        shell.Body.Resize += (_, _) => shell.RelayoutBody();

        shell.Card.Controls.Add(shell.Body);

        if (hasHero)
        {
            shell.Hero = new TelrevioDialogHero(heroTitle!, heroSubtitle ?? string.Empty, cashAccent);
            // Added after Body, so it sits later in Controls. WinForms docks later children first,
            // so the top-docked hero takes its strip before Body fills the rest.
            shell.Card.Controls.Add(shell.Hero);
        }

        shell.Root.Controls.Add(shell.Card);

        return shell;
    }

    public void Mount(Form form)
    {
        if (form == null || Root == null)
        {
            return;
        }

        form.Controls.Add(Root);
        // Shown reruns the layout once the form has its final size, after any resizes during
        // construction.
        form.Shown += (_, _) => RelayoutBody();
        form.Resize += (_, _) => RelayoutBody();
    }

    public void SetBodyContent(Control content)
    {
        if (Body == null || content == null)
        {
            return;
        }

        // The stack is removed only while it is still in Body, and the footer stays. Each later
        // call adds content without removing earlier non-stack content, and RelayoutBody then
        // treats the last non-footer child as the main content.
        if (Stack != null && Body.Controls.Contains(Stack))
        {
            Body.Controls.Remove(Stack);
        }

        Body.Controls.Add(content);
        RelayoutBody();
    }

    /// <summary>
    /// The control is laid out as a footer only if it is a TelrevioDialogFooter or a
    /// TelrevioButtonRow; anything else is treated as main content.
    /// </summary>
    public void AddBodyFooter(Control footer)
    {
        if (Body == null || footer == null)
        {
            return;
        }

        Body.Controls.Add(footer);
        RelayoutBody();
    }

    private void RelayoutBody()
    {
        if (Body == null)
        {
            return;
        }

        Control? mainContent = null;
        Control? footer = null;
        // A child counts as a footer only if it is a TelrevioDialogFooter or a TelrevioButtonRow.
        // If several children fall into one role, the last one in Controls wins.
        foreach (Control child in Body.Controls)
        {
            if (child is TelrevioDialogFooter or TelrevioButtonRow)
            {
                footer = child;
            }
            else
            {
                mainContent = child;
            }
        }

        var bounds = Body.ClientRectangle;
        var footerHeight = 0;
        if (footer != null)
        {
            // Dock is cleared because the bounds are set by hand here. TelrevioButtonRow is
            // created with Dock Bottom, which would otherwise override SetBounds.
            footer.Dock = DockStyle.None;
            // Falls back to 56 when the footer has no height yet, which matches
            // TelrevioButtonRow's default.
            footerHeight = footer.Height > 0 ? footer.Height : 56;
            footer.SetBounds(bounds.X, bounds.Y + bounds.Height - footerHeight, bounds.Width, footerHeight);
        }

        if (mainContent != null)
        {
            mainContent.Dock = DockStyle.None;
            // For a 400×300 body with a 56-high footer, the footer sits at y 244 and the content
            // takes 0 to 244. In an 80-high body the content is raised to 48 and overlaps the
            // footer's top.
            mainContent.SetBounds(bounds.X, bounds.Y, bounds.Width, Math.Max(48, bounds.Height - footerHeight));
            if (mainContent is TelrevioFormStack stack)
            {
                // The stack's width has just changed, so it re-flows its own children to the new
                // bounds.
                stack.RelayoutChildren();
            }
        }
    }
}
