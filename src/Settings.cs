/*
 * Declares the chat channels and binds the mod's settings in Bind, which Plugin.Awake calls before
 * patching. The other classes read each entry's Value when they need it: the window fade and
 * click-through on each chat update, and the layout settings whenever the window or text is laid
 * out. The entries that change laid-out text or geometry also redraw at once through
 * SettingChanged.
 */
using BepInEx.Configuration;

namespace VellaBex;

// Which chat channel a player is typing into. Shout reaches everyone on the server; Say reaches only
// the players within 15 m.
internal enum Channel
{
	/// <summary>
	/// Shout is the default value, so Current reads as Shout until Chat.Awake first sets it.
	/// </summary>
	Shout,
	Say,
}

internal static class Settings
{
	/// <summary>
	/// Read only when Chat.Awake runs, so a change applies the next time the chat is created.
	/// </summary>
	internal static ConfigEntry<Channel> StartingChannel;
	internal static ConfigEntry<bool> AlwaysShow;
	internal static ConfigEntry<int> SecondsUntilIdle;
	/// <summary>
	/// IdleAlpha divides this by 100 and fades to it over one second after SecondsUntilIdle: with
	/// 30 and 36, a message 30.5 s old gives Lerp(1, 0.36, 0.5) = 0.68.
	/// </summary>
	internal static ConfigEntry<int> IdleOpacity;
	internal static ConfigEntry<bool> ClickThrough;
	/// <summary>
	/// Scales the width captured from the game in WindowLayout's Awake postfix: were that 500, 130
	/// would make the box 650 wide.
	/// </summary>
	internal static ConfigEntry<int> Width;
	internal static ConfigEntry<int> Height;
	internal static ConfigEntry<bool> HangingIndent;
	internal static ConfigEntry<bool> SpaceBetweenMessages;
	internal static ConfigEntry<bool> HideShoutMapPings;
	internal static ConfigEntry<int> FontSize;

	internal static void Bind(ConfigFile config)
	{
		StartingChannel = config.Bind("0 - General (personal)", "Starting channel", Channel.Shout, "The channel you start in each time you log in. Shout reaches everyone on the server; Say reaches players within 15 m. Switch during play by typing /s or /say on its own. Personal.");

		AlwaysShow = config.Bind("1 - Window (personal)", "Always show", true, "Off: the chat window fades out entirely once it's idle, and comes back with the next message. On: it stays on screen at the idle opacity. Personal.");
		SecondsUntilIdle = config.Bind("1 - Window (personal)", "Seconds until idle", 30, new ConfigDescription("How long the chat window stays at full opacity after the newest message before it fades. Personal.", new AcceptableValueRange<int>(5, 300)));
		IdleOpacity = config.Bind("1 - Window (personal)", "Idle opacity", 36, new ConfigDescription("How visible the chat window stays once idle, in percent, when Always show is on. Personal.", new AcceptableValueRange<int>(10, 100)));
		ClickThrough = config.Bind("1 - Window (personal)", "Click-through", true, "The chat window ignores mouse clicks while you aren't typing, so it never gets in the way of what's behind it. Personal.");
		Width = config.Bind("1 - Window (personal)", "Width", 130, new ConfigDescription("Width of the chat window, in percent of the game's own. It stays anchored at the bottom right. Personal.", new AcceptableValueRange<int>(50, 300)));
		Height = config.Bind("1 - Window (personal)", "Height", 115, new ConfigDescription("Height of the chat window, in percent of the game's own. It grows upwards, and shows as many messages as fit. Personal.", new AcceptableValueRange<int>(50, 300)));

		HangingIndent = config.Bind("2 - Messages (personal)", "Hanging indent", true, "Indent the wrapped lines of each message, so every new message visibly starts at the margin. Personal.");
		SpaceBetweenMessages = config.Bind("2 - Messages (personal)", "Space between messages", false, "Leave a small gap, about half a line, between messages. Personal.");
		HideShoutMapPings = config.Bind("2 - Messages (personal)", "Hide shout map pings", true, "Shouts don't flash a pin on your map. The text over a nearby speaker's head still shows. Personal.");

		FontSize = config.Bind("2 - Messages (personal)", "Font size", 18, new ConfigDescription("Size of the chat text, in points (the game's own is 18). The input box grows with it. Personal.", new AcceptableValueRange<int>(10, 40)));

		// Both refreshes do nothing until the chat exists; the window ones also redo the message
		// layout, since how many lines fit depends on the box size.
		HangingIndent.SettingChanged += (_, _) => MessageLayout.Refresh();
		SpaceBetweenMessages.SettingChanged += (_, _) => MessageLayout.Refresh();
		Width.SettingChanged += (_, _) => WindowLayout.Refresh();
		Height.SettingChanged += (_, _) => WindowLayout.Refresh();
		FontSize.SettingChanged += (_, _) => WindowLayout.Refresh();
	}
}
