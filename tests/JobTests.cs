/*
 * Drives the plug-in through a host that imitates the game: Host.Login loads it and returns a
 * fresh Chat, and Host.Type, Press and Frame feed that chat typed lines, key presses and elapsed
 * seconds. Assertions then read the chat's world texts, its visible lines, the window's
 * CanvasGroup and layout, and the text captured in Host.Log. Settings is reached statically, so a
 * test that binds it to another ConfigFile rebinds it to Host.PluginConfig in a finally block,
 * even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

namespace VellaBex.Tests;

// One test a job of shared/JOBS.md, in its order, with the rules and branches it rests on.
public class JobTests
{
	[Fact]
	public void Loads_on_a_game_client()
	{
		Host.Login();
		Assert.NotNull(Plugin.Log);
		Assert.True(File.Exists(Host.ConfigPath));
		// Chat.Awake 2, Update 2, InputText, UpdateChat, GetShoutWorldTexts, AddInworldText and AddString 2.
		Assert.Equal(10, Host.Patches());
		Assert.Contains("[Info   :  VellaBex] VellaBex 1.0.1 loaded.", Host.Log.ToString());
	}

	[Theory]
	[InlineData(true, GraphicsDeviceType.Vulkan)]
	[InlineData(false, GraphicsDeviceType.Null)]
	public void Loads_on_a_dedicated_server_without_patching(bool batchMode, GraphicsDeviceType device)
	{
		Host.Login();
		File.Delete(Host.ConfigPath);
		// Only log text written after this point is searched, so the client load's own message
		// cannot satisfy the assertion.
		int logged = Host.Log.ToString().Length;
		(Application.isBatchMode, SystemInfo.graphicsDeviceType) = (batchMode, device);
		try { new GameObject("Server").AddComponent<Plugin>(); }
		finally
		{
			(Application.isBatchMode, SystemInfo.graphicsDeviceType) = (false, GraphicsDeviceType.Vulkan);
			// Puts the settings back on the host plug-in's file, whichever file the server
			// instance bound them to.
			Settings.Bind(Host.PluginConfig);
		}
		// The count is still the client's 10, so the instance made in batch mode or with no
		// graphics device added no patches.
		Assert.Equal(10, Host.Patches());
		Assert.True(File.Exists(Host.ConfigPath));
		Assert.Contains("VellaBex 1.0.1 loaded on a dedicated server", Host.Log.ToString().Substring(logged));
	}

	[Fact]
	public void Settings_are_written_with_defaults_and_read_back_clamped()
	{
		Host.Login();
		string written = File.ReadAllText(Host.ConfigPath);
		// Each bound setting is written as one "key = value" line, so 11 such lines mean 11
		// settings.
		Assert.Equal(11, written.Split('\n').Count(line => line.Contains(" = ")));
		Assert.Contains("## How long the chat window stays at full opacity after the newest message before it fades. Personal.\n# Setting type: Int32\n# Default value: 30\n# Acceptable value range: From 5 to 300\nSeconds until idle = 30\n", written);
		Host.SettingsWindow.Set("Idle opacity", "5");
		// 5 is below the setting's range and is raised to its minimum of 10 on the way in.
		Assert.Equal(10, Settings.IdleOpacity.Value);

		string edited = Path.Combine(AppContext.BaseDirectory, "edited.cfg");
		File.WriteAllText(edited, written.Replace("Seconds until idle = 30", "Seconds until idle = 1000").Replace("Starting channel = Shout", "Starting channel = Say"));
		try
		{
			// Binding to a copy with edited values reads them back: 1000 is above the range of 5
			// to 300 printed above and becomes 300, and the enum is parsed from its name.
			Settings.Bind(new ConfigFile(edited));
			Assert.Equal((300, Channel.Say), (Settings.SecondsUntilIdle.Value, Settings.StartingChannel.Value));
		}
		finally { Settings.Bind(Host.PluginConfig); }
	}

	[Fact]
	public void Each_login_starts_in_the_starting_channel()
	{
		// The first session is switched to Say, so the next assertion shows that a new login does
		// not carry the channel over.
		Host.Type(Host.Login(), "/say");
		Host.Login();
		Assert.Equal(Channel.Shout, Channels.Current);
		Settings.StartingChannel.Value = Channel.Say;
		// A new Chat takes its channel from StartingChannel, which is now Say.
		new GameObject("Chat").AddComponent<Chat>();
		Assert.Equal(Channel.Say, Channels.Current);
	}

	[Fact]
	public void A_bare_channel_command_switches_without_sending()
	{
		Chat chat = Host.Login();
		// Leading and trailing spaces and letter case do not stop the line being read as a bare
		// command.
		Host.Type(chat, " /SAY ");
		Assert.Equal(Channel.Say, Channels.Current);
		Assert.EndsWith("<color=#B0B0B0>Channel: Say. Your messages reach players within 15 m. /s or /shout to shout.</color>", Host.Lines(chat).Last());
		Host.Type(chat, "/s");
		Assert.Equal(Channel.Shout, Channels.Current);
		Host.Type(chat, "/say");
		// Switching to Shout while already in it just stays there; across all four commands no
		// world text is sent.
		Host.Type(chat, "/Shout");
		Assert.Equal(Channel.Shout, Channels.Current);
		Assert.Empty(chat.m_worldTexts);
	}

	[Fact]
	public void Shout_with_text_sends_one_shout_and_keeps_the_channel()
	{
		Chat chat = Host.Login();
		Host.Type(chat, "/say");
		// The text after "/shout" arrives with the extra space gone, and the Say channel chosen
		// before is kept.
		Host.Type(chat, "/shout  some text");
		Assert.Equal(Channel.Say, Channels.Current);
		Assert.Equal((Talker.Type.Shout, "some text"), chat.m_worldTexts.Select(text => (text.m_type, text.m_text)).Single());
	}

	[Fact]
	public void Typed_lines_go_to_the_current_channel_and_commands_to_the_game()
	{
		Chat chat = Host.Login();
		Host.Type(chat, "hello");
		// A space first makes a message of it.
		Host.Type(chat, " /x");
		Host.Type(chat, "/unknown");
		// The game, not the plug-in, answers an unknown command, and nothing is sent for it.
		Assert.Equal("Unknown command: unknown", Host.Lines(chat).Last());
		Host.Type(chat, "/say");
		Host.Type(chat, "hi");
		Assert.Equal(new[] { (Talker.Type.Shout, "hello"), (Talker.Type.Shout, " /x"), (Talker.Type.Normal, "hi") }, chat.m_worldTexts.Select(text => (text.m_type, text.m_text)));
	}

	[Fact]
	public void The_placeholder_shows_the_channel_while_typing()
	{
		Chat chat = Host.Login();
		Host.Press(chat, "Chat");
		var label = (TMP_Text)chat.m_input.placeholder;
		Assert.Equal("[Shout] Write a message", label.text);
		// With the placeholder emptied, the next frame shows "..." after the channel tag.
		label.text = "";
		Host.Frame(chat);
		Assert.Equal("[Shout] ...", label.text);
		label.text = "Say it";
		chat.m_input.text = "/say";
		// Enter sends the bare "/say", which switches the channel, so reopening the chat shows the
		// new tag on the placeholder's own text.
		Host.Press(chat, "Enter");
		Host.Press(chat, "Chat");
		Assert.Equal("[Say] Say it", label.text);
	}

	[Fact]
	public void The_window_fades_once_idle_and_comes_back_with_a_message()
	{
		Chat chat = Host.Login();
		CanvasGroup group = chat.m_chatWindow.GetComponent<CanvasGroup>();
		Host.Frame(chat, 29.8f);
		Assert.Equal(1f, group.alpha);
		Host.Frame(chat, 0.6f);
		// Alpha is compared to three decimal places, since the fade is fractional.
		Assert.Equal(0.68f, group.alpha, 3);
		Host.Frame(chat, 1f);
		Assert.Equal(0.36f, group.alpha, 3);
		Host.Type(chat, "hello");
		// Any sent message restores full opacity at once.
		Assert.Equal(1f, group.alpha);
	}

	[Fact]
	public void Without_always_show_the_window_goes_until_a_scroll_press_and_typing_shows_it_in_full()
	{
		Chat chat = Host.Login();
		Settings.AlwaysShow.Value = false;
		// At 40 seconds the 30-second idle time has passed, and with AlwaysShow off the window is
		// hidden instead of faded.
		Host.Frame(chat, 40f);
		Assert.False(chat.m_chatWindow.gameObject.activeSelf);
		// Already at the newest, the press still counts.
		Host.Press(chat, "ScrollChatDown");
		Assert.True(chat.m_chatWindow.gameObject.activeSelf);
		Host.Frame(chat, 40f);
		Host.Press(chat, "Chat");
		// Opening the chat for typing after another idle spell shows the window, at full alpha.
		Assert.True(chat.m_chatWindow.gameObject.activeSelf);
		Assert.Equal(1f, chat.m_chatWindow.GetComponent<CanvasGroup>().alpha);
	}

	[Fact]
	public void The_window_hides_while_something_else_owns_the_screen_but_not_for_typing_or_the_settings_window()
	{
		var owners = new Action[] { () => Player.m_localPlayer.Intro = true, () => Menu.Open = true, () => Hud.instance.m_userHidden = true, () => Player.m_localPlayer.Cutscene = true, () => Minimap.Open = true };
		foreach (Action own in owners)
		{
			// Each owner is tried on its own fresh login, so one owner cannot hide the window for
			// the next.
			Chat hidden = Host.Login();
			own();
			Host.Frame(hidden);
			Assert.False(hidden.m_chatWindow.gameObject.activeSelf);
		}

		Chat chat = Host.Login();
		// With the game menu open, the settings window on top keeps the chat shown.
		Menu.Open = Host.SettingsWindow.DisplayingWindow = true;
		Host.Frame(chat);
		Assert.True(chat.m_chatWindow.gameObject.activeSelf);
		Host.SettingsWindow.DisplayingWindow = false;
		Host.Press(chat, "Chat");
		Assert.True(chat.m_chatWindow.gameObject.activeSelf);
		// With no local player the window hides whatever else holds.
		Player.m_localPlayer = null;
		Host.Frame(chat);
		Assert.False(chat.m_chatWindow.gameObject.activeSelf);
	}

	[Fact]
	public void Clicks_pass_through_unless_typing_or_turned_off()
	{
		Chat chat = Host.Login();
		CanvasGroup group = chat.m_chatWindow.GetComponent<CanvasGroup>();
		Assert.False(group.blocksRaycasts);
		Host.Press(chat, "Chat");
		Assert.True(group.blocksRaycasts);
		// A new login gives a chat that is not in typing mode, so only the setting can make it
		// block clicks.
		chat = Host.Login();
		Settings.ClickThrough.Value = false;
		Host.Frame(chat);
		Assert.True(chat.m_chatWindow.GetComponent<CanvasGroup>().blocksRaycasts);
	}

	[Fact]
	public void Scroll_buttons_move_three_lines_within_the_messages_unless_another_field_has_focus()
	{
		Chat chat = Host.Login();
		for (int i = 0; i < 20; i++) chat.AddString($"line {i:00}");
		Host.Press(chat, "ScrollChatUp");
		Assert.Equal("line 16", Host.Lines(chat).Last());
		for (int i = 0; i < 6; i++) Host.Press(chat, "JoyScrollChatUp");
		Assert.Equal("line 04", Host.Lines(chat).Last());
		Host.Press(chat, "ScrollChatDown");
		Assert.Equal("line 07", Host.Lines(chat).Last());

		foreach (Action focus in new Action[] { () => Console.Open = true, () => TextInput.Open = true, () => Minimap.Typing = true })
		{
			focus();
			Host.Press(chat, "ScrollChatDown");
			Assert.Equal("line 07", Host.Lines(chat).Last());
			Console.Open = TextInput.Open = Minimap.Typing = false;
		}

		Console.Open = true;
		// Once the chat itself is being typed in, the console being open no longer blocks
		// scrolling: 07 plus three is 10.
		Host.Press(chat, "Chat");
		Host.Press(chat, "JoyScrollChatDown");
		Assert.Equal("line 10", Host.Lines(chat).Last());
	}

	[Fact]
	public void A_new_message_scrolls_the_chat_to_the_newest_but_leaves_the_console()
	{
		Chat chat = Host.Login();
		for (int i = 0; i < 20; i++) chat.AddString($"line {i:00}");
		Host.Press(chat, "ScrollChatUp");
		Host.Type(chat, "hello");
		Assert.Equal("Player: hello", Host.Lines(chat).Last());

		var console = new GameObject("Console").AddComponent<Console>();
		console.m_output = new GameObject("Output").AddComponent<TextMeshProUGUI>();
		// Traverse reaches the console's private scroll height so it can be set and read back.
		Traverse scrollHeight = Traverse.Create(console).Field("m_scrollHeight");
		scrollHeight.SetValue(2);
		console.AddString("Player", "hi", Talker.Type.Normal);
		// A console message leaves a console scrolled up by 2 where it was, unlike the chat above.
		Assert.Equal(2, scrollHeight.GetValue<int>());
	}

	[Fact]
	public void Messages_get_a_hanging_indent_a_gap_when_asked_and_only_the_newest_that_fit()
	{
		Chat chat = Host.Login();
		for (int i = 0; i < 40; i++) chat.AddString($"line {i:00}");
		// The message box is 286 high, and a line 18.
		Assert.Equal("<indent=2em><line-indent=-2em>line 25", Host.Lines(chat)[0]);
		Assert.Equal("line 39", Host.Lines(chat).Last());
		Settings.SpaceBetweenMessages.Value = true;
		// With the gap on, paragraph spacing is 60 and only 10 lines fit.
		Assert.Equal((60f, 10), (chat.m_output.paragraphSpacing, Host.Lines(chat).Length));
		Settings.SpaceBetweenMessages.Value = false;
		Settings.HangingIndent.Value = false;
		Assert.Equal((0f, "line 25"), (chat.m_output.paragraphSpacing, Host.Lines(chat)[0]));
		// A single message longer than the box still shows, alone, rather than being dropped.
		chat.AddString(new string('x', 2000));
		Assert.Equal(new string('x', 2000), Host.Lines(chat).Single());
	}

	[Fact]
	public void Shouts_and_whispers_stay_as_typed()
	{
		Chat chat = Host.Login();
		Host.Type(chat, "Hello There");
		chat.AddString("Friend", "Psst, Hi", Talker.Type.Whisper);
		Assert.Equal("Hello There", chat.m_worldTexts.Single().m_text);
		Assert.EndsWith("Player: Hello There", Host.Lines(chat)[0]);
		Assert.Equal("Friend: Psst, Hi", Host.Lines(chat)[1]);
		// No "Messages as typed" line is logged, and the typed text reaches the world text and the
		// chat unchanged.
		Assert.DoesNotContain("Messages as typed", Host.Log.ToString());
	}

	[Fact]
	public void Shouts_put_no_pin_on_the_map_while_the_setting_is_on()
	{
		Chat chat = Host.Login();
		Host.Type(chat, "hello");
		var pins = new List<Chat.WorldTextInstance>();
		chat.GetShoutWorldTexts(pins);
		Assert.Empty(pins);
		// The shout is still held as a world text; only the map pin list leaves it out.
		Assert.Single(chat.m_worldTexts);
		Settings.HideShoutMapPings.Value = false;
		chat.GetShoutWorldTexts(pins);
		Assert.Equal("hello", pins.Single().m_text);
	}

	[Fact]
	public void The_window_is_laid_out_from_the_settings_and_again_when_they_or_the_screen_change()
	{
		// Splitting on the message gives one part more than it has occurrences, so comparing two
		// counts gives how many were added.
		Func<int> logged = () => Host.Log.ToString().Split("Chat window laid out").Length;
		int before = logged();
		Chat chat = Host.Login();
		Host.Frame(chat);
		Assert.Equal(before + 1, logged());
		var box = (RectTransform)chat.m_chatWindow.Find("root");
		RectTransform input = (RectTransform)chat.m_input.transform, output = chat.m_output.rectTransform;
		Assert.Equal((520f, 322f, -20f, 20f), (box.sizeDelta.x, box.sizeDelta.y, box.anchoredPosition.x, box.anchoredPosition.y));
		Assert.Null(box.Find("bkg").GetComponent<Image>().sprite);
		Assert.NotNull(box.GetComponent<RectMask2D>());
		// The 322-high box holds the 30-high input and the 286-high output, 6 apart; the output is
		// 12 narrower than the box.
		Assert.Equal((520f, 30f, 508f, 286f), (input.rect.width, input.rect.height, output.rect.width, output.rect.height));
		Assert.Equal((100, 200, 18f), (chat.m_maxVisibleBufferLength, chat.m_input.characterLimit, chat.m_output.fontSize));

		for (int i = 0; i < 20; i++) chat.AddString($"line {i:00}");
		Settings.Width.Value = 100;
		// The box width follows the Width setting: 100 gives 400.
		Assert.Equal(400f, box.sizeDelta.x);
		// A box 140 high leaves 104 for the messages.
		Settings.Height.Value = 50;
		Assert.Equal(5, Host.Lines(chat).Length);
		Host.SettingsWindow.Set("Font size", "27");
		// The input's height keeps its ratio to the font size: 18 to 30 becomes 27 to 45.
		Assert.Equal((27f, 45f, 24f), (chat.m_output.fontSize, input.rect.height, chat.m_input.pointSize));
		box.sizeDelta = Vector2.zero;
		Screen.width = 1280;
		Host.Frame(chat);
		// A screen change lays the box out again at 400, and the log count is unchanged, so only
		// the first layout is logged.
		Assert.Equal((400f, before + 1), (box.sizeDelta.x, logged()));
	}

	[Fact]
	public void Only_players_with_the_same_minor_version_may_join()
	{
		var compatibility = typeof(Plugin).GetCustomAttribute<NetworkCompatibility>();
		// Clients without the mod, or with a different minor version, are turned away.
		Assert.Equal((CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor), (compatibility.EnforceModOnClients, compatibility.EnforceSameVersion));
	}
}
