using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace VellaBex;

// Makes the chat window stay out of the way: it fades away once it's gone quiet (with the next message
// it comes back at once), lets mouse clicks fall through to the game underneath, and lets you scroll
// back through more than a screenful of messages.
[HarmonyPatch(typeof(Chat), "Update")]
internal static class ChatWindow
{
	private static readonly AccessTools.FieldRef<Chat, float> HideTimer = AccessTools.FieldRefAccess<Chat, float>("m_hideTimer");
	private static readonly AccessTools.FieldRef<Terminal, int> ScrollHeight = AccessTools.FieldRefAccess<Terminal, int>("m_scrollHeight");
	private static readonly AccessTools.FieldRef<Terminal, System.Collections.Generic.List<string>> ChatBuffer = AccessTools.FieldRefAccess<Terminal, System.Collections.Generic.List<string>>("m_chatBuffer");
	private static readonly MethodInfo UpdateChat = AccessTools.Method(typeof(Terminal), "UpdateChat");

	// How long the window takes to fade once it's idle.
	private const float FadeSeconds = 1f;

	// How far one scroll step moves the chat, in lines.
	private const int ScrollStep = 3;

	private const string ConfigurationManagerGuid = "com.bepis.bepinex.configurationmanager";

	private static bool _lookedForSettingsWindow;
	private static object _configurationManager;
	private static PropertyInfo _displayingWindow;

	/// <summary>
	/// The scroll height is captured before the game's update, so Scroll works from the value the
	/// game may have changed in the same frame.
	/// </summary>
	private static void Prefix(Chat __instance, out int __state) => __state = ScrollHeight(__instance);

	private static void Postfix(Chat __instance, int __state)
	{
		RectTransform window = __instance.m_chatWindow;
		if (window == null) return;

		WindowLayout.KeepInPlace(__instance);

		bool typing = __instance.m_input != null && __instance.m_input.gameObject.activeSelf;
		if (typing) Channels.UpdatePlaceholder(__instance);

		// Hide while something else owns the screen, so a fading chat doesn't bleed through a
		// fullscreen menu or an overlaid panel.
		bool hidden = IsHidden(typing);

		// Scroll input is still read while typing, even when the window is hidden.
		if (typing || !hidden) Scroll(__instance, __state, typing);

		// The game's hide timer counts the time since the newest message, so a new message brings
		// the window back.
		float opacity = typing ? 1f : IdleAlpha(HideTimer(__instance));
		// A near-zero opacity counts as hidden, so a fully faded window is deactivated rather than
		// drawn invisibly.
		bool show = !hidden && opacity > 0.001f;

		if (window.gameObject.activeSelf != show)
			window.gameObject.SetActive(show);

		if (!show) return;

		// A CanvasGroup is added on first use and reused after, so one alpha and one raycast
		// switch cover the whole window.
		CanvasGroup group = window.GetComponent<CanvasGroup>() ?? window.gameObject.AddComponent<CanvasGroup>();
		group.alpha = opacity;
		// Clicks always reach the window while typing, so the input box can still be used with
		// click-through on.
		group.blocksRaycasts = typing || !Settings.ClickThrough.Value;
	}

	private static float IdleAlpha(float secondsSinceLastMessage)
	{
		float idleAfter = Settings.SecondsUntilIdle.Value;
		if (secondsSinceLastMessage <= idleAfter) return 1f;

		// With Always show off, the idle target is 0, so the window fades out completely.
		float idle = Settings.AlwaysShow.Value ? Settings.IdleOpacity.Value / 100f : 0f;
		// E.g. with 30 s until idle, 30.5 s since the last message gives 0.5 of the way from full
		// opacity to the idle one.
		float faded = Mathf.Clamp01((secondsSinceLastMessage - idleAfter) / FadeSeconds);
		return Mathf.Lerp(1f, idle, faded);
	}

	private static bool IsHidden(bool typing)
	{
		Player player = Player.m_localPlayer;
		// Without a local player, or during the intro, the chat is never shown.
		if (player == null || player.InIntro()) return true;

		// Always shown in sight of the settings window, since that's where this is being tuned.
		if (typing || SettingsWindowOpen()) return false;

		if (Menu.IsVisible()) return true;
		if (Hud.instance != null && Hud.instance.m_userHidden) return true;

		return player.InCutscene() || Minimap.IsOpen();
	}

	// The settings window belongs to the optional ConfigurationManager mod, so it's looked for
	// rather than referenced.
	private static bool SettingsWindowOpen()
	{
		// The lookup runs only once; a settings mod that loads later is not found.
		if (!_lookedForSettingsWindow)
		{
			_lookedForSettingsWindow = true;

			if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(ConfigurationManagerGuid, out var info) && info.Instance != null)
			{
				_configurationManager = info.Instance;
				_displayingWindow = AccessTools.Property(info.Instance.GetType(), "DisplayingWindow");
			}
		}

		// A missing property or a non-bool value counts as closed.
		return _displayingWindow != null && _displayingWindow.GetValue(_configurationManager) is true;
	}

	/// <summary>The chat scroll buttons move the chat by a few lines, clamped to what's been written:
	/// it never reaches the empty space above the first message.</summary>
	private static void Scroll(Chat chat, int before, bool typing)
	{
		// While another text field has focus, the scroll keys belong to it.
		if (!typing && (Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput())) return;

		int direction = 0;
		if (ZInput.GetButtonDown("ScrollChatUp") || ZInput.GetButtonDown("JoyScrollChatUp")) direction = 1;
		else if (ZInput.GetButtonDown("ScrollChatDown") || ZInput.GetButtonDown("JoyScrollChatDown")) direction = -1;
		if (direction == 0) return;

		ref int height = ref ScrollHeight(chat);
		// The last 5 lines stay on screen, so e.g. 12 lines allow a height of at most 7, and fewer
		// than 5 allow none.
		int maxHeight = Mathf.Max(0, ChatBuffer(chat).Count - 5);
		int wanted = Mathf.Clamp(before + direction * ScrollStep, 0, maxHeight);

		// Any scroll press resets the idle timer, even when already at a limit, so the window
		// reappears.
		HideTimer(chat) = 0f;
		if (wanted == height) return;

		height = wanted;
		// UpdateChat is invoked directly so the new height is drawn in this same frame.
		UpdateChat.Invoke(chat, null);
	}

	/// <summary>Snaps the chat back to the newest message, for when one is added.</summary>
	internal static void ScrollToBottom(Terminal terminal) => ScrollHeight(terminal) = 0;
}
