/*
 * Turns a TrayHost into the tray menu in two steps: Items builds a list of TrayItem records, and
 * Native converts that list into an Avalonia NativeMenu. Recent signatures are read through the
 * host on every Items call, so building the menu again shows fresh data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using GalnoNix.Core.Ui;

namespace GalnoNix.Ui;

public sealed record TrayItem(string Header, Action? Action, IReadOnlyList<TrayItem>? Children = null,
    bool Separator = false);

public sealed record TrayHost(
    string Version,
    string LogFile,
    Func<IReadOnlyList<RecentSignature>> Recent,
    Func<IReadOnlyList<SiteEntry>> Sites,
    Action<string> RemoveSite,
    Action Quit);

public static class TrayMenu
{
    public static IReadOnlyList<TrayItem> Items(TrayHost h, Action sites, Action log, Action about)
    {
        var recent = h.Recent();
        // An empty history still yields one placeholder entry, so the Recent submenu is never
        // empty.
        IReadOnlyList<TrayItem> recentItems = recent.Count == 0
            ? [new("Ni podpisov", null)]
            : [..recent.Select(r =>
            {
                // The first part of the split origin is discarded; only the second appears in the
                // label.
                var (_, site) = OriginText.Split(r.Origin);
                return new TrayItem($"{r.DocumentLabel} – {site} · {r.Time.ToLocalTime():d. M. HH:mm} · {UiText.Outcome(r.Outcome)}", null);
            })];

        return
        [
            new(UiText.Running + "  " + h.Version, null),
            new("", null, Separator: true),
            new(UiText.Recent, null, Children: recentItems),
            new(UiText.Sites, sites),
            new(UiText.Log, log),
            new(UiText.About, about),
            new("", null, Separator: true),
            new(UiText.Quit, h.Quit)
        ];
    }

    public static NativeMenu Native(IReadOnlyList<TrayItem> items)
    {
        var menu = new NativeMenu();
        foreach (var item in items)
        {
            if (item.Separator)
            {
                menu.Items.Add(new NativeMenuItemSeparator());
                continue;
            }
            // Entries with neither an action nor children, such as the version line and recent
            // signatures, are shown disabled.
            var mi = new NativeMenuItem(item.Header) { IsEnabled = item.Action is not null || item.Children is not null };
            if (item.Action is { } a) mi.Click += (_, _) => a();
            // Child lists become nested submenus by recursion, so nesting follows the data to any
            // depth.
            if (item.Children is not null) mi.Menu = Native(item.Children);
            menu.Items.Add(mi);
        }
        return menu;
    }
}
