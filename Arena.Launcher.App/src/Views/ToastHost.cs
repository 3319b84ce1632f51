/*
 * Shows up to four notification cards stacked at the bottom right, each described by a Toast and
 * removed when it times out, when one of its buttons is pressed or when a newer toast pushes it
 * out. Show builds a card from a Toast and keeps it in a list that runs in the same order as the
 * visual stack, oldest first. Nothing here runs a timer: the owner must call Tick with elapsed
 * seconds to count down and expire cards. Keys identify toasts, so showing a key that is already
 * on screen replaces that card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Arena.Launcher.App.Views;

public sealed class Toast
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public string PrimaryLabel { get; init; } = string.Empty;
    public string SecondaryLabel { get; init; } = string.Empty;
    public Action? Primary { get; init; }
    public Action? Secondary { get; init; }
    /// <summary>
    /// Lifetime in seconds, copied into the entry's remaining time when shown; zero or less makes
    /// the toast expire on the next Tick.
    /// </summary>
    public double Seconds { get; init; } = 8;
    public bool Countdown { get; init; }
}

public sealed class ToastHost : UserControl
{
    /// <summary>
    /// Runtime state of one shown toast: the card it owns, the optional countdown text and the
    /// seconds left.
    /// </summary>
    private sealed class Entry
    {
        public Toast Toast = new();
        public Border Card = new();
        public TextBlock? Counter;
        public double Left;
    }

    private readonly StackPanel _stack;
    private readonly List<Entry> _entries;

    public ToastHost()
    {
        _stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Right,
            Width = 340
        };
        _entries = new List<Entry>();
        IsHitTestVisible = true;
        Focusable = false;
        Content = _stack;
    }

    public int Count => _entries.Count;
    /// <summary>
    /// Returns a snapshot array in list order, oldest first, so callers can hold it while toasts
    /// change.
    /// </summary>
    public IReadOnlyList<string> Keys => _entries.Select(entry => entry.Toast.Key).ToArray();

    public void Show(Toast toast)
    {
        // Removing any toast with the same key first keeps keys unique, so Dismiss and the control
        // names built from the key match a single card.
        Dismiss(toast.Key);
        Entry entry = new() { Toast = toast, Left = toast.Seconds };
        string id = SocialView.Identifier(toast.Key);
        Border card = new()
        {
            Background = Palette.PanelLight,
            BorderBrush = Palette.Gold,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 12),
            Margin = new Thickness(0, 8, 0, 0),
            Name = "Toast_" + id,
            Effect = new DropShadowEffect { BlurRadius = 14, OffsetX = 1.4, OffsetY = 1.4, Opacity = 0.55, Color = Colors.Black }
        };

        StackPanel content = new();
        Grid header = new();
        // Title and counter share the single grid cell; the counter's right alignment keeps it
        // apart from the left-aligned title.
        header.Children.Add(new TextBlock { Text = TurkishText.Upper(toast.Title), Classes = { "subheading" }, FontSize = 13 });
        if (toast.Countdown)
        {
            entry.Counter = new TextBlock { Classes = { "caption" }, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, Name = "ToastCounter_" + id };
            header.Children.Add(entry.Counter);
        }

        content.Children.Add(header);
        content.Children.Add(new TextBlock { Text = toast.Text, Classes = { "body" }, FontSize = 14, Margin = new Thickness(0, 4, 0, 0), Name = "ToastText_" + id });
        if (toast.PrimaryLabel.Length > 0 || toast.SecondaryLabel.Length > 0)
        {
            StackPanel actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            if (toast.PrimaryLabel.Length > 0)
            {
                actions.Children.Add(MakeButton(toast.PrimaryLabel, "ToastPrimary_" + id, true, () =>
                {
                    // Dismissing before the callback means the card is already gone if the action
                    // shows a new toast with this key.
                    Dismiss(toast.Key);
                    toast.Primary?.Invoke();
                }));
            }

            if (toast.SecondaryLabel.Length > 0)
            {
                actions.Children.Add(MakeButton(toast.SecondaryLabel, "ToastSecondary_" + id, false, () =>
                {
                    Dismiss(toast.Key);
                    toast.Secondary?.Invoke();
                }));
            }

            content.Children.Add(actions);
        }

        card.Child = content;
        entry.Card = card;
        _entries.Add(entry);
        _stack.Children.Add(card);
        // Fills the countdown text at once, so it is not empty until the first Tick.
        Update(entry);
        // The list is oldest first, so index 0 is dropped; with four cards shown, a fifth Show
        // removes the earliest.
        while (_entries.Count > 4)
        {
            Dismiss(_entries[0].Toast.Key);
        }
    }

    public void Dismiss(string key)
    {
        // An unknown key does nothing, so Dismiss is safe to call for toasts that have already
        // expired.
        Entry? entry = _entries.FirstOrDefault(candidate => candidate.Toast.Key == key);
        if (entry is null)
        {
            return;
        }

        _entries.Remove(entry);
        _stack.Children.Remove(entry.Card);
    }

    public void Clear()
    {
        _entries.Clear();
        _stack.Children.Clear();
    }

    public void Tick(double seconds)
    {
        // Iterates over a copy because Dismiss removes entries from the list during the loop.
        foreach (Entry entry in _entries.ToArray())
        {
            entry.Left -= seconds;
            if (entry.Left <= 0)
            {
                Dismiss(entry.Toast.Key);
                continue;
            }

            Update(entry);
        }
    }

    private static void Update(Entry entry)
    {
        if (entry.Counter is not null)
        {
            // Rounds up so the counter never shows 0 while the card is still visible: 7.2 seconds
            // left shows 8, 0.3 shows 1.
            entry.Counter.Text = Math.Ceiling(entry.Left).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " sn";
        }
    }

    private Button MakeButton(string text, string name, bool primary, Action action)
    {
        Button button = new()
        {
            Content = text,
            Name = name,
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 13,
            Padding = new Thickness(14, 5, 14, 5),
            MinHeight = 32
        };
        if (primary)
        {
            button.Classes.Add("primary");
        }

        // The automation id matches the control name, which is built from the toast key.
        AutomationProperties.SetAutomationId(button, name);
        button.Click += (_, _) => action();
        return button;
    }
}
