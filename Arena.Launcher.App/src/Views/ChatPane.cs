using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;

namespace Arena.Launcher.App.Views;

/// <summary>
/// One conversation — a friend's or the party's — laid out as the prototype
/// lays it out: a head with who it is, the lines, and a box to send with.
/// </summary>
public sealed class ChatPane : UserControl
{
	private readonly TextBlock _title;
	private readonly TextBlock _subtitle;
	private readonly StackPanel _lines;
	private readonly ScrollViewer _scroll;
	private readonly TextBox _input;
	private readonly Button _send;
	private readonly Button _profile;
	private readonly Button _close;
	private readonly TextBlock _note;
	private readonly TextBlock _empty;

	public ChatPane()
	{
		_title = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = Palette.Ivory, TextTrimming = TextTrimming.CharacterEllipsis, Name = "ChatTitle" };
		_title.Classes.Add("subheading");
		_subtitle = new TextBlock { FontSize = 12, Foreground = Palette.Muted, TextTrimming = TextTrimming.CharacterEllipsis, Name = "ChatSubtitle" };
		_subtitle.Classes.Add("caption");
		_profile = new Button { Content = "Profil ↗", FontSize = 12, Padding = new Thickness(8, 3, 8, 3), MinHeight = 0, Name = "ChatProfile", VerticalAlignment = VerticalAlignment.Center };
		_profile.Classes.Add("ghost");
		ToolTip.SetTip(_profile, "Profilini sitede aç");
		_close = new Button { Content = "✕", FontSize = 13, Padding = new Thickness(9, 3, 9, 3), MinHeight = 0, Name = "ChatClose", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
		_close.Classes.Add("ghost");
		ToolTip.SetTip(_close, "Kapat (Esc)");
		_profile.Click += OnProfileClicked;
		_close.Click += OnCloseClicked;

		var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 0, 0, 8) };
		var who = new StackPanel();
		who.Children.Add(_title);
		who.Children.Add(_subtitle);
		head.Children.Add(who);
		Grid.SetColumn(_profile, 1);
		head.Children.Add(_profile);
		Grid.SetColumn(_close, 2);
		head.Children.Add(_close);

		_lines = new StackPanel { Spacing = 6, Name = "ChatLines" };
		_empty = new TextBlock { FontSize = 12.5, Foreground = Palette.Muted, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Thickness(12, 24, 12, 0), Name = "ChatEmpty" };
		_empty.Classes.Add("caption");
		var thread = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
		thread.Children.Add(_empty);
		thread.Children.Add(_lines);
		_scroll = new ScrollViewer { Content = thread, Focusable = false, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

		_input = new TextBox { Watermark = "Mesaj yaz…", MaxLength = Arena.Social.SocialChatRules.MaxLength, FontSize = 13.5, Name = "ChatInput", VerticalContentAlignment = VerticalAlignment.Center };
		_input.Classes.Add("field");
		_input.KeyDown += OnInputKeyDown;
		_send = new Button { Content = "Gönder", FontSize = 13, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(8, 0, 0, 0), Name = "ChatSend", VerticalAlignment = VerticalAlignment.Stretch };
		_send.Classes.Add("primary");
		_send.Click += OnSendClicked;
		var box = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 10, 0, 0) };
		box.Children.Add(_input);
		Grid.SetColumn(_send, 1);
		box.Children.Add(_send);
		_note = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0), IsVisible = false, Name = "ChatNote" };
		_note.Classes.Add("caption");

		var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto") };
		layout.Children.Add(head);
		Grid.SetRow(_scroll, 1);
		layout.Children.Add(_scroll);
		Grid.SetRow(box, 2);
		layout.Children.Add(box);
		Grid.SetRow(_note, 3);
		layout.Children.Add(_note);
		foreach (var button in new[] { _profile, _close, _send })
			Avalonia.Automation.AutomationProperties.SetAutomationId(button, button.Name);

		// A card floating over the page's lower right corner, beside the friends panel.
		Content = new Border
		{
			Child = layout,
			Width = 380,
			Height = 440,
			Margin = new Thickness(0, 0, 8, 0),
			Padding = new Thickness(16, 12, 12, 12),
			CornerRadius = new CornerRadius(12),
			Background = Palette.Panel,
			BorderBrush = Palette.Gold,
			BorderThickness = new Thickness(1),
			Effect = new DropShadowEffect { BlurRadius = 16, OffsetX = 1.4, OffsetY = 1.4, Opacity = 0.6, Color = Colors.Black },
		};
	}

	/// <summary>Raised with a non-empty, cleaned body.</summary>
	public event Action<string>? SendRequested;

	/// <summary>Raised by either the Escape key or the header button.</summary>
	public event Action? CloseRequested;

	/// <summary>Raised when the profile button is pressed.</summary>
	public event Action? ProfileRequested;

	/// <summary>The id of whoever this conversation is for.</summary>
	public string Target { get; private set; } = string.Empty;

	/// <summary>
	/// How many lines are shown, so the harness can see a conversation open
	/// and reload without comparing rendered text.
	/// </summary>
	public int LineCount => _lines.Children.Count;

	/// <summary>What the note under the box reads, for the same reason.</summary>
	public string NoteText => _note.Text ?? string.Empty;

	/// <summary>Opens this pane for one conversation, keeping nothing of the last one.</summary>
	public void Open(string target, string title, string subtitle, bool dm)
	{
		// Only a different target clears the draft and the note. Reopening the same conversation
		// keeps what was typed. The lines are replaced by Render, not here.
		var changed = !string.Equals(Target, target, StringComparison.Ordinal);
		Target = target;
		_title.Text = title;
		_subtitle.Text = subtitle;
		_profile.IsVisible = dm;
		if (changed)
		{
			_input.Text = string.Empty;
			SetNote(string.Empty);
		}
	}

	/// <summary>Repeats the presence, which changes while the window is open.</summary>
	public void SetSubtitle(string subtitle)
	{
		_subtitle.Text = subtitle;
	}

	/// <summary>Whether a body may be sent.</summary>
	public void SetEnabled(bool enabled)
	{
		_input.IsEnabled = enabled;
		_send.IsEnabled = enabled;
	}

	/// <summary>Shows or clears the line under the box.</summary>
	public void SetNote(string text, bool problem = false)
	{
		_note.Text = text;
		_note.Foreground = Palette.Named(problem ? "Warning" : "Muted");
		// An empty note is hidden, so it takes no space under the box.
		_note.IsVisible = text.Length > 0;
	}

	/// <summary>Puts the cursor in the box, where a message is sent from next.</summary>
	public void FocusInput()
	{
		_input.Focus();
	}

	/// <summary>Types into the box the way someone would, for the harness.</summary>
	public void Type(string text)
	{
		_input.Text = text;
	}

	/// <summary>
	/// Shows a thread as a person would read it: the other person's lines to
	/// the left with their name, their own to the right, the time under each,
	/// filtered words already replaced before they arrive here.
	/// </summary>
	public void Render(IReadOnlyList<Arena.Social.SocialChatMessage> messages, string selfId,
		bool showNames, string emptyText)
	{
		// The whole thread is rebuilt on each call, so indexes in names and in LineText follow the
		// order of messages.
		_lines.Children.Clear();
		_empty.Text = emptyText;
		_empty.IsVisible = messages.Count == 0;
		for (var i = 0; i < messages.Count; i++)
		{
			var line = Line(messages[i], selfId, showNames);
			line.Name = "ChatLine_" + i.ToString(CultureInfo.InvariantCulture);
			_lines.Children.Add(line);
		}
		// The newest line is the one being waited for, so the thread is read
		// from there rather than from the top.
		Dispatcher.UIThread.Post(() => _scroll.ScrollToEnd(), DispatcherPriority.Background);
	}

	/// <summary>Plain text of a placed line, in order, for the harness to compare.</summary>
	public string LineText(int index)
	{
		// System notes are plain TextBlocks. A bubble yields its name and text joined by ": ", and
		// the time stamp is left out because it carries neither class. An index past the last line
		// throws.
		var child = _lines.Children[index];
		if (child is TextBlock plain)
			return plain.Text ?? string.Empty;
		var texts = child.GetLogicalDescendants().OfType<TextBlock>()
			.Where(block => block.Classes.Contains("chat-text") || block.Classes.Contains("chat-name"))
			.Select(block => block.Text);
		return string.Join(": ", texts);
	}

	private void Submit()
	{
		// A body that is empty after cleaning leaves the box untouched. Checking the button also
		// stops Enter from sending while sending is disabled.
		var body = Arena.Social.SocialChatRules.Clean(_input.Text);
		if (body.Length == 0 || !_send.IsEnabled)
			return;
		// Cleared as soon as it is taken, so a second press while this one is
		// still in flight cannot send it again.
		_input.Text = string.Empty;
		SendRequested?.Invoke(body);
	}

	private static Control Line(Arena.Social.SocialChatMessage message, string selfId, bool showNames)
	{
		// System lines get no bubble or sender, only centered text with the time appended when
		// there is one.
		var when = Time(message.At);
		if (message.System)
		{
			var note = new TextBlock
			{
				Text = message.Text + (when.Length > 0 ? "  ·  " + when : string.Empty)
			};
			note.Classes.Add("caption");
			note.Classes.Add("chat-text");
			note.FontSize = 12;
			note.FontStyle = FontStyle.Italic;
			note.Foreground = Palette.Disabled;
			note.HorizontalAlignment = HorizontalAlignment.Center;
			note.TextWrapping = TextWrapping.Wrap;
			return note;
		}

		// Ownership is decided by comparing ids alone. This places the line on the right and picks
		// the colours.
		var mine = message.From.Id == selfId;
		var body = new StackPanel();
		// Names appear only on other people's lines, and only when the caller asks for them, as in
		// a party thread.
		if (showNames && !mine)
		{
			var name = new TextBlock { Text = message.From.Nickname };
			name.Classes.Add("caption");
			name.Classes.Add("chat-name");
			name.FontSize = 11.5;
			name.Foreground = Palette.Gold;
			body.Children.Add(name);
		}
		var text = new TextBlock { Text = message.Text };
		text.Classes.Add("body");
		text.Classes.Add("chat-text");
		text.FontSize = 14;
		text.TextWrapping = TextWrapping.Wrap;
		text.Foreground = mine ? Palette.OnGold : Palette.Ivory;
		body.Children.Add(text);
		// When the time is missing, the stamp can hold just the filtered mark.
		var stamp = new TextBlock { Text = when + (message.Filtered ? "  ·  süzüldü" : string.Empty) };
		stamp.Classes.Add("caption");
		stamp.FontSize = 10.5;
		stamp.Margin = new Thickness(0, 2, 0, 0);
		stamp.Foreground = mine ? Palette.BronzeDark : Palette.Disabled;
		stamp.HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
		body.Children.Add(stamp);

		// The bubble hugs its text, capped so a paragraph does not reach the
		// other side, instead of filling the thread's full width like a row.
		return new Border
		{
			Child = body,
			Padding = new Thickness(10, 6, 10, 6),
			CornerRadius = new CornerRadius(10),
			MaxWidth = 280,
			Background = mine ? Palette.GoldLight : Palette.PanelLight,
			HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left
		};
	}

	/// <summary>
	/// A clock time read back in the local zone, or nothing when the server
	/// did not send one. A message is not read off the client's own clock.
	/// </summary>
	public static string Time(string at)
	{
		// A string with no zone is read as UTC. The result is kept as UTC, so ToLocalTime converts
		// it. A null or unreadable value gives an empty string.
		if (!DateTime.TryParse(at, CultureInfo.InvariantCulture,
			DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var when))
		{
			return string.Empty;
		}
		var local = when.ToLocalTime();
		// For 15:00 UTC seen at UTC+3, today's message reads "18:00". A message from another day
		// also gets the day and month, as "dd.MM 18:00".
		return local.Date == DateTime.Now.Date
			? local.ToString("HH:mm", CultureInfo.InvariantCulture)
			: local.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture);
	}

	private void OnSendClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		Submit();
	}

	private void OnInputKeyDown(object? sender, KeyEventArgs key)
	{
		if (key.Key == Key.Enter)
		{
			// The key is marked handled before sending, so the box does not also act on Enter.
			key.Handled = true;
			Submit();
		}
		else if (key.Key == Key.Escape)
		{
			key.Handled = true;
			CloseRequested?.Invoke();
		}
	}

	private void OnCloseClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		CloseRequested?.Invoke();
	}

	private void OnProfileClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		ProfileRequested?.Invoke();
	}
}
