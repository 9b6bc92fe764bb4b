/*
 * Shows a fixed-width, topmost dialog whose whole content is rebuilt from the WindowModel's State
 * each time Render runs. Render runs on model Changed (moved onto the UI thread), on theme
 * changes, on row clicks and on toggling the unsuitable list. A 100 ms background timer calls
 * Tick, which advances the model and keeps the Pair/Sign confirm button's enabled state in step
 * with CanConfirm. Host code reads PinText, Details and ConfirmButton and handles
 * ConfirmClicked/RetryClicked. Escape and the close button both go through Dismiss, so the model
 * decides what closing means.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalnoNix.Core.Ui;
using ViewState = GalnoNix.Core.Ui.WindowState;

namespace GalnoNix.Ui;

/// <summary>The desktop window. Its theme follows the system.</summary>
public sealed class TintaWindow : Window
{
    /// <summary>
    /// Holds the certificate lists and the current choice; Selected is written by row clicks and
    /// read by Sign, SignerLine and the revoked-error card. Assigning a new instance does not
    /// re-render; call Render afterwards.
    /// </summary>
    public SignDetails Details { get; set; } = new();

    /// <summary>
    /// Empty whenever the current screen has no PIN box, because Render clears _pin and only Pin
    /// recreates it; typed text is also lost on every re-render.
    /// </summary>
    public string PinText => _pin?.Text ?? "";
    /// <summary>
    /// The value survives re-renders; setting it rebuilds the screen at once so the chevron and the
    /// unsuitable rows follow.
    /// </summary>
    public bool UnsuitableOpen
    {
        get => _offOpen;
        set { _offOpen = value; Render(); }
    }
    /// <summary>
    /// The button from the latest Render, or null on screens without one; a button from an earlier
    /// Render is no longer in the window.
    /// </summary>
    public Button? ConfirmButton => _confirm;
    public event Action? ConfirmClicked;
    public event Action? RetryClicked;

    private readonly WindowModel _model;
    /// <summary>
    /// Reset at the start of each Render and set again only by Confirm and Pin, so they refer to
    /// controls in the current content.
    /// </summary>
    private Button? _confirm;
    private TextBox? _pin;
    private bool _offOpen;
    private readonly Avalonia.Threading.DispatcherTimer _timer;

    public TintaWindow(WindowModel model)
    {
        _model = model;
        Title = "TintaSign";
        using (var s = Avalonia.Platform.AssetLoader.Open(new Uri("avares://GalnoNix.Ui/Assets/app-icon-64.png"))) Icon = new WindowIcon(s);
        Width = 460; SizeToContent = SizeToContent.Height; CanResize = false; Topmost = true; ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Dismiss(); } };
        // Closing goes ahead only when _model.IsOpen is false; otherwise it is cancelled and
        // turned into Dismiss, so the title-bar close button acts like Escape.
        Closing += (_, e) => { if (_model.IsOpen) { e.Cancel = true; Dismiss(); } };
        ActualThemeVariantChanged += (_, _) => Render();
        // Changed may be raised off the UI thread; on the UI thread Render runs directly,
        // elsewhere it is posted. The delegate is kept in a local so Closed can unsubscribe the
        // same instance.
        Action changed = () =>
        {
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) Render();
            else Avalonia.Threading.Dispatcher.UIThread.Post(Render);
        };
        _model.Changed += changed;
        // Background priority lets input and layout run ahead of the 100 ms ticks.
        _timer = new Avalonia.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(100), Avalonia.Threading.DispatcherPriority.Background, (_, _) => Tick());
        _timer.Start();
        // A closed window is never shown again: it stops ticking the model and lets go of it.
        Closed += (_, _) => { _timer.Stop(); _model.Changed -= changed; };
        Render();
    }

    /// <summary>
    /// Only Pair and Sign tie the confirm button to CanConfirm; on the PIN screen it stays enabled,
    /// matching Confirm's click check, which lets EnterPin through regardless.
    /// </summary>
    public void Tick()
    {
        _model.Tick();
        if (_confirm != null && _model.State is ViewState.Pair or ViewState.Sign)
            _confirm.IsEnabled = _model.CanConfirm;
    }

    /// <summary>Escape/close. A finished, cancelled or failed window closes; any other screen is escaped.</summary>
    public void Dismiss()
    {
        // Done, Cancelled and Error go to Close; every other state, including Signing, goes to
        // Escape.
        if (_model.State is ViewState.Done or ViewState.Cancelled or ViewState.Error)
            _model.Close();
        else
            _model.Escape();
    }

    /// <summary>
    /// Any theme variant other than Dark gets the light palette.
    /// </summary>
    private Palette P => ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? Palette.Dark : Palette.Light;

    /// <summary>
    /// Replaces Content with a new tree each time, so handlers on old controls are dropped with
    /// them. A state with no case below shows only the header.
    /// </summary>
    public void Render()
    {
        var t = P;
        Background = Ui.B(t.Bg);
        // Cleared before building so a screen without a PIN box or confirm button leaves no
        // reference to the previous screen's controls.
        _confirm = null; _pin = null;
        var s = new StackPanel { Spacing = 12, Margin = new Thickness(20, 14, 20, 16) };
        s.Children.Add(Header());
        switch (_model.State)
        {
            case ViewState.Pair: Pair(s, t); break;
            case ViewState.Sign: Sign(s, t); break;
            case ViewState.EnterPin: Pin(s, t, false); break;
            case ViewState.Signing: Signing(s, t); break;
            case ViewState.Done: Done(s, t); break;
            case ViewState.Cancelled:
                Center(s, t, Ui.Check, t.Primary, t.Sel,
                    UiText.Sent, UiText.SentBody, Doc(t, true));
                Foot(s, t, Ui.Btn("Zapri", t, true, Dismiss));
                break;
            case ViewState.Error:
                Error(s, t);
                break;
        }
        Content = s;
        // Runs Tick at once so a new confirm button gets the right enabled state without waiting
        // up to 100 ms.
        Tick();
    }

    private Control Header()
    {
        var dark = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        var flag = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(TintaMark.MarkPath),
            Fill = Ui.B(Color.Parse(dark ? TintaMark.MarkDark : TintaMark.MarkLight)),
            Width = 16, Height = 16, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center
        };
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 7,
            Children = { flag, Ui.T("TintaSign", P.Fg2, 12, FontWeight.SemiBold) }
        };
    }

    // MARK: Pair

    private void Pair(StackPanel s, Palette p)
    {
        s.Children.Add(OriginPlate(p, full: true));
        s.Children.Add(Ui.T(UiText.PairLead, p.Fg, 15, FontWeight.SemiBold, wrap: true));
        var bullets = new StackPanel { Spacing = 6 };
        foreach (var b in UiText.PairBullets)
            bullets.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { Ui.Glyph(Ui.Check, p.Ok, 13, 2), Ui.T(b, p.Fg2, 12.5, wrap: true) }
            });
        s.Children.Add(bullets);
        s.Children.Add(Ui.Card(Ui.T(UiText.PairWarn, p.Warn, 13, wrap: true), p.WarnBg, p.WarnBg, 1, 10));
        Foot(s, p, Ui.Btn("Zavrni", p, false, _model.Reject), Confirm("Dovoli", p, false));
    }

    // MARK: Sign

    private void Sign(StackPanel s, Palette p)
    {
        s.Children.Add(OriginPlate(p, false));
        s.Children.Add(Doc(p, false));
        s.Children.Add(Ui.Label(UiText.SignWith, p));
        // With nothing usable, Single supplies one row from the page's signer, or no row at all
        // when Sign is null.
        var rows = Details.Usable.Count > 0 ? Details.Usable : Single();
        var list = new StackPanel { Spacing = 8 };
        foreach (var r in rows)
            list.Children.Add(Row(r, p, r.Id == (Details.Selected ?? rows[0].Id)));
        s.Children.Add(list);
        if (Details.Unsuitable.Count > 0) Unsuitable(s, p);
        Foot(s, p, Ui.Btn("Prekliči", p, false, Dismiss, "Esc"), Confirm("Podpiši", p, false));
    }

    // MARK: PIN

    private void Pin(StackPanel s, Palette p, bool bad)
    {
        s.Children.Add(OriginPlate(p, false));
        s.Children.Add(Ui.Card(new StackPanel
        {
            Spacing = 6,
            Children = { Doc(p, true, card: false), Ui.T(SignerLine(), p.Fg2, 12, wrap: true) }
        }, p.Card, p.Line, 1, 12));
        s.Children.Add(Ui.T(Details.PinLabel ?? "PIN", p.Fg, 13, FontWeight.SemiBold, wrap: true));
        _pin = new TextBox { PasswordChar = '•', FontSize = 18, LetterSpacing = 4,
            Padding = new Thickness(10, 6), Background = Ui.B(p.Card), Foreground = Ui.B(p.Fg),
            BorderBrush = Ui.B(bad ? p.Err : p.SelBorder) };
        // Enter in the box raises ConfirmClicked directly, without Confirm's check, and does so
        // also on the bad variant, which has no confirm button.
        _pin.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; ConfirmClicked?.Invoke(); } };
        s.Children.Add(_pin);
        s.Children.Add(Ui.T(bad ? UiText.PinWrong(_model.PinTriesLeft) : UiText.PinTries(_model.PinTriesLeft),
            bad ? p.Err : p.Fg2, 12, wrap: true));
        if (bad)
            Foot(s, p, Ui.Btn("Prekliči", p, false, Dismiss, "Esc"), Ui.Btn("Poskusi znova", p, true, _model.Again));
        else
            Foot(s, p, Ui.Btn("Prekliči", p, false, Dismiss, "Esc"), Confirm("Podpiši", p, true));
        // Posted so focus is requested after the new Content is in the visual tree; _pin is read
        // again then because a later Render may have cleared it.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _pin?.Focus());
    }

    // MARK: Working / result

    private void Signing(StackPanel s, Palette p)
    {
        var steps = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4) };
        // A fixed picture, not live progress: step 0 is marked done, step 1 current (primary
        // colour, semibold), the rest faded.
        for (var i = 0; i < UiText.SigningSteps.Length; i++)
            steps.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children =
                {
                    Ui.Glyph(Ui.Check, i == 0 ? p.Ok : i == 1 ? p.Primary : p.Line, 14, 2),
                    Ui.T(UiText.SigningSteps[i], i == 2 ? p.Fg2 : p.Fg, 13, i == 1 ? FontWeight.SemiBold : FontWeight.Normal, wrap: true)
                }
            });
        s.Children.Add(new ProgressBar
        {
            IsIndeterminate = true, Height = 3, Foreground = Ui.B(p.Primary), Background = Ui.B(p.Line)
        });
        s.Children.Add(Ui.T(UiText.Signing, p.Fg, 18, FontWeight.SemiBold, wrap: true));
        // The fingerprint is appended only when non-empty, e.g. label "doc.pdf" and fingerprint
        // "AB12" give "doc.pdf · AB12"; otherwise just the label.
        s.Children.Add(Ui.T((_model.Sign?.Fingerprint is { Length: > 0 } fp
            ? _model.Sign!.DocumentLabel + " · " + fp
            : _model.Sign?.DocumentLabel ?? ""), p.Fg2, 13, wrap: true));
        s.Children.Add(steps);
        s.Children.Add(Ui.T(UiText.KeepCard, p.Warn, 12, wrap: true));
    }

    private void Done(StackPanel s, Palette p)
    {
        Center(s, p, Ui.Check, p.Ok, p.OkBg, UiText.Done, _model.Sign?.DocumentLabel ?? "",
            Ui.T("Podpisal " + SignerLine(), p.Fg2, 12, wrap: true));
        s.Children.Add(Ui.T(UiText.DoneClose, p.Fg2, 11.5, wrap: true));
        Foot(s, p, Ui.Btn("Zapri", p, true, Dismiss));
    }

    private void Error(StackPanel s, Palette p)
    {
        // Scheme and host are joined without a separator, exactly as OriginText.Split returns
        // them; the result is used in the unplugged and refused texts.
        var (scheme, host) = OriginText.Split(_model.Origin ?? "");
        var plate = scheme + host;
        switch (_model.Error)
        {
            case ErrorKind.Pin:
                // A PIN error shows the PIN screen again in its bad form rather than a centred
                // message.
                Pin(s, p, true);
                break;
            case ErrorKind.Unplugged:
                Center(s, p, Ui.Bang, p.Warn, p.WarnBg,
                    UiText.CardTitle, UiText.CardBody,
                    Ui.T($"{_model.Sign?.DocumentLabel} {_model.Sign?.Fingerprint} · {plate}", p.Fg2, 12, wrap: true));
                ErrorFoot(s, p);
                break;
            case ErrorKind.Revoked:
                Center(s, p, Ui.Cross, p.Err, p.ErrBg,
                    UiText.RevokedTitle,
                    _model.Message is { Length: > 0 } msg && msg != UiText.RevokedTitle
                        ? msg
                        : UiText.RevokedBody,
                    Ui.Card(new StackPanel
                    {
                        Children =
                        {
                            Ui.T(Details.Usable.FirstOrDefault(r => r.Id == Details.Selected)?.Title ?? _model.Sign?.Signer ?? "", p.Fg, 13, FontWeight.SemiBold, wrap: true),
                            Ui.T(_model.Sign?.Issuer + (Details.RevokedOn is { } d ? " · preklican " + d : " · preklican"), p.Err, 12, wrap: true)
                        }
                    }, p.ErrBg, p.ErrBg, 1, 10));
                // RetryClicked reaches listeners before Dismiss; in the Error state Dismiss calls
                // _model.Close.
                Foot(s, p, Ui.Btn("Zapri", p, false, Dismiss), Ui.Btn("Izberi drug certifikat", p, true, () => { RetryClicked?.Invoke(); Dismiss(); }));
                break;
            case ErrorKind.NoToken:
                s.Children.Add(OriginPlate(p, false));
                Center(s, p, Ui.CardIcon, p.Warn, p.WarnBg,
                    UiText.NoCertTitle, UiText.NoCertBody, null);
                if (Details.Unsuitable.Count > 0)
                {
                    s.Children.Add(Ui.Label($"NAJDENI, A NEUSTREZNI ({Details.Unsuitable.Count})", p));
                    foreach (var r in Details.Unsuitable) s.Children.Add(OffRow(r, p));
                }
                // Unlike the other retry buttons this one does not dismiss, so the window stays
                // open on the error screen.
                Foot(s, p, Ui.Btn("Zapri", p, false, Dismiss), Ui.Btn("Poskusi znova", p, true, () => RetryClicked?.Invoke()));
                break;
            case ErrorKind.Refused:
                Center(s, p, Ui.Cross, p.Err, p.ErrBg, UiText.RefusedTitle, UiText.RefusedBody(plate), null);
                Foot(s, p, Ui.Btn("V redu", p, true, Dismiss));
                break;
            default:
                Center(s, p, Ui.Cross, p.Err, p.ErrBg, UiText.FailedTitle, _model.Message ?? "Dokument ni podpisan.", null);
                ErrorFoot(s, p);
                break;
        }
    }

    /// <summary>
    /// Offers choosing another certificate only while the model has a Session; without one the only
    /// button is a default close.
    /// </summary>
    private void ErrorFoot(StackPanel s, Palette p)
    {
        if (_model.Session == null)
            Foot(s, p, Ui.Btn("Zapri", p, true, Dismiss));
        else
            Foot(s, p, Ui.Btn("Zapri", p, false, Dismiss), Ui.Btn("Izberi drug certifikat", p, true, () => { RetryClicked?.Invoke(); Dismiss(); }));
    }

    // MARK: Pieces

    private Control OriginPlate(Palette p, bool full)
    {
        var raw = _model.Origin ?? "";
        var (scheme, host) = OriginText.Split(raw);
        // In consent display the scheme is part of the decision.
        if (full && Uri.TryCreate(raw, UriKind.Absolute, out var u))
            scheme = u.Scheme + "://" + scheme;
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(Ui.Label(full ? "NOVA STRAN" : "ZAHTEVA STRAN", p));
        text.Children.Add(Ui.Host(scheme, host, p.Fg, full ? 15 : 16));
        if (full && Uri.TryCreate(raw, UriKind.Absolute, out var u2) && !u2.IsDefaultPort)
        {
            ((TextBlock)text.Children[1]).Inlines!.Add(new Avalonia.Controls.Documents.Run(":" + u2.Port));
        }
        return Ui.Card(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12,
            Children = { Ui.Glyph(Ui.LockIcon, p.Primary, 16, 1.5), text }
        }, p.Origin, p.OriginBorder);
    }

    private Control Doc(Palette p, bool compact, bool card = true)
    {
        var fp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        fp.Children.Add(Ui.T("Prstni odtis", p.Fg2, 12));
        fp.Children.Add(Ui.Chip(_model.Sign?.Fingerprint ?? "", p.Primary, p.Origin, mono: true));
        fp.Children.Add(Ui.T(UiText.SameAsPage, p.Fg2, 12));
        // Without a fingerprint the chip row is replaced by a placeholder line.
        Control fpRow = string.IsNullOrEmpty(_model.Sign?.Fingerprint)
            ? new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children =
              { Ui.T("Prstni odtis", p.Fg2, 12), Ui.T(UiText.MarkAfterChoice, p.Fg2, 12, wrap: true) } }
            : fp;
        // Several documents under one PIN name every file; for one document its name is enough.
        Control label;
        var all = _model.Sign?.Documents;
        // A non-null Documents list switches to the multi-file layout, which lists every file in a
        // scroll area capped at 120 or 180 high and shows no fingerprint row.
        if (all != null)
        {
            var files = new StackPanel { Spacing = 2 };
            foreach (var f in all) files.Children.Add(Ui.T(f, p.Fg2, 12, wrap: true));
            label = new StackPanel { Spacing = 6, Children =
            {
                Ui.T(_model.Sign!.DocumentLabel, p.Fg, compact ? 13 : 14, FontWeight.Bold, wrap: true),
                new ScrollViewer { MaxHeight = compact ? 120 : 180, Content = files },
                Ui.T("PIN vnesete enkrat za vse dokumente.", p.Fg2, 12, wrap: true),
            } };
        }
        else
            label = new StackPanel { Spacing = 4, Children =
            {
                Ui.T(_model.Sign?.DocumentLabel ?? "", p.Fg, compact ? 13 : 14, FontWeight.Bold, wrap: true),
                fpRow,
            } };
        var body = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12,
            Children = { Ui.Pdf(), label }
        };
        // Pin passes card: false because it wraps the result in its own card.
        return card ? Ui.Card(body, p.Card, p.Line) : body;
    }

    /// <summary>When nothing usable is listed, the signing screen can still name the signer the page sent.</summary>
    private IReadOnlyList<CertRow> Single()
    {
        var v = _model.Sign;
        return v == null
            ? Array.Empty<CertRow>()
            : new[] { new CertRow("page", v.Signer, v.Issuer, CertKind.Store, false, null) };
    }

    /// <summary>
    /// Clicking a row stores its Id in Details.Selected and rebuilds the whole window. Selected
    /// rows pass 2 and 11 to Ui.Card where others pass 1 and 12; both pairs sum to 13.
    /// </summary>
    private Control Row(CertRow r, Palette p, bool selected)
    {
        var body = new StackPanel { Spacing = 2, Children =
        {
            Ui.T(r.Title, p.Fg, 13.5, FontWeight.Bold, wrap: true),
            Ui.T(r.Detail, p.Fg2, 12, wrap: true)
        }};
        if (r.LastUsed)
            body.Children.Add(new Border
            {
                Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                Child = Ui.Chip(UiText.LastUsed, p.Ok, p.OkBg)
            });

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
            Children = { Ui.Radio(selected, p), body }
        };
        // The radio stays in column 0 by default; only body and the icon need a column set.
        Grid.SetColumn(body, 1);

        // The icon shows where the certificate is kept; the tooltip names it.
        var path = r.Kind == CertKind.Hardware
            ? Ui.CardIcon
            : Ui.Shield;
        var card = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(6),
            Background = Ui.B(p.Bg2), VerticalAlignment = VerticalAlignment.Top,
            Child = Ui.Glyph(path, p.Fg2, 14, 1.3)
        };
        ToolTip.SetTip(card, r.Kind == CertKind.Hardware ? "Pametna kartica ali ključek" : "Shramba certifikatov");
        Grid.SetColumn(card, 2);
        grid.Children.Add(card);

        var c = Ui.Card(grid, selected ? p.Sel : p.Card, selected ? p.SelBorder : p.Line, selected ? 2 : 1,
            selected ? 11 : 12);
        c.Cursor = new Cursor(StandardCursorType.Hand);
        c.PointerPressed += (_, _) => { Details.Selected = r.Id; Render(); };
        return c;
    }

    private Control OffRow(CertRow r, Palette p)
    {
        return Ui.Card(new StackPanel
        {
            Spacing = 2,
            Opacity = 0.85,
            Children =
            {
                Ui.T(r.Title, p.Fg2, 13, FontWeight.SemiBold, wrap: true),
                Ui.T(r.Detail, p.Fg2, 12, wrap: true),
                Ui.T(r.Reason ?? "", p.Err, 12, wrap: true)
            }
        }, p.Bg2, p.Line);
    }

    /// <summary>
    /// A collapsible list; the transparent background makes the whole strip, gaps included, respond
    /// to the pointer, which a null background would not.
    /// </summary>
    private void Unsuitable(StackPanel s, Palette p)
    {
        var head = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand),
            Children =
            {
                Ui.Glyph(_offOpen ? Ui.ChevronDown : Ui.Chevron, p.Fg2, 12, 1.5),
                Ui.T(UiText.Unsuitable(Details.Unsuitable.Count), p.Fg2, 12.5, wrap: true)
            }
        };
        // Goes through the property so the toggle re-renders.
        head.PointerPressed += (_, _) => UnsuitableOpen = !_offOpen;
        s.Children.Add(head);
        if (_offOpen)
            foreach (var r in Details.Unsuitable)
                s.Children.Add(OffRow(r, p));
    }

    /// <summary>
    /// For a selected usable row this gives its title plus the part of Detail before the first " ·
    /// ", e.g. Detail "CA X · more" gives "Title · CA X". Otherwise it falls back to signer and
    /// issuer from Sign, each empty when missing.
    /// </summary>
    private string SignerLine()
    {
        var row = Details.Usable.FirstOrDefault(r => r.Id == Details.Selected);
        if (row != null) return row.Title + " · " + row.Detail.Split(" · ")[0];
        return (_model.Sign?.Signer ?? "") + " · " + (_model.Sign?.Issuer ?? "");
    }

    /// <summary>
    /// The body line is skipped when text is empty; extra, when given, is centred under it.
    /// </summary>
    private static void Center(StackPanel s, Palette p, string glyph, Color fg, Color bg,
        string title, string text, Control? extra)
    {
        var box = new StackPanel { Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        box.Children.Add(Ui.Big(glyph, fg, bg));
        var head = Ui.T(title, p.Fg, 17, FontWeight.SemiBold, wrap: true);
        head.TextAlignment = TextAlignment.Center;
        box.Children.Add(head);
        if (text.Length > 0)
        {
            var body = Ui.T(text, p.Fg2, 13, wrap: true);
            body.TextAlignment = TextAlignment.Center;
            box.Children.Add(body);
        }
        if (extra != null)
        {
            extra.HorizontalAlignment = HorizontalAlignment.Center;
            box.Children.Add(extra);
        }
        s.Children.Add(box);
    }

    /// <summary>
    /// Registers the button as _confirm so Tick can toggle it. The click checks CanConfirm again
    /// rather than relying on the last tick, except on EnterPin, which always goes through.
    /// </summary>
    private Button Confirm(string text, Palette p, bool def)
    {
        _confirm = Ui.Btn(text, p, true, () =>
        {
            if (_model.State == ViewState.EnterPin || _model.CanConfirm)
                ConfirmClicked?.Invoke();
        });
        _confirm.IsDefault = def;
        return _confirm;
    }

    /// <summary>
    /// The -20 horizontal margin cancels the outer panel's 20, so the top rule spans the full
    /// width, and the inner 20 padding puts the buttons back in line. With Pair's or Sign's confirm
    /// last and not default, the first button becomes default.
    /// </summary>
    private static void Foot(StackPanel s, Palette p, params Button[] buttons)
    {
        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0)
        };
        foreach (var b in buttons) right.Children.Add(b);
        // The safe button gets return if the primary isn't there or isn't last.
        if (buttons.Length > 1 && !buttons[^1].IsDefault) buttons[0].IsDefault = true;
        s.Children.Add(new Border
        {
            BorderBrush = Ui.B(p.Line), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 0), Margin = new Thickness(-20, 4, -20, 0),
            Child = new Border { Padding = new Thickness(20, 0), Child = right }
        });
    }
}
