/*
 * Tracks the channel the player types into and routes chat by it. Chat.Awake resets Current from
 * StartingChannel. The Chat.InputText prefix switches channel on /s, /shout or /say, turns "/shout
 * text" into the game's s command, and sends plain text as a shout while Shout is current; it
 * returns false to skip the game's handler when it acts. ChatWindow calls UpdatePlaceholder while
 * the input is open.
 */
using HarmonyLib;
using System;

namespace VellaBex;

internal static class Channels
{
	internal static Channel Current;

	// The chat box's greyed placeholder text, restored from while a channel indicator is added to it.
	private static string _placeholderOriginal;
	private static string _placeholderSet;

	/// <summary>Puts the current channel's indicator in the chat box's greyed placeholder text.</summary>
	internal static void UpdatePlaceholder(Chat chat)
	{
		if (chat.m_input.placeholder is not TMPro.TMP_Text label) return;

		string text = label.text;
		// Text that differs from what was last set came from elsewhere and becomes the new
		// original, so the channel tag is never stacked onto itself.
		if (text != _placeholderSet) _placeholderOriginal = text;

		// With Current Say and original "Write", this gives "[Say] Write"; an empty original gives
		// "[Say] ...".
		string wanted = $"[{Current}] {(string.IsNullOrEmpty(_placeholderOriginal) ? "..." : _placeholderOriginal)}";
		if (text == wanted) return;

		label.text = wanted;
		_placeholderSet = wanted;
	}

	[HarmonyPatch(typeof(Chat), "Awake")]
	private static class ResetOnLogin
	{
		private static void Postfix() => Current = Settings.StartingChannel.Value;
	}

	[HarmonyPatch(typeof(Chat), "InputText")]
	private static class RouteInput
	{
		private static bool Prefix(Chat __instance)
		{
			string typed = __instance.m_input.text;
			string command = typed.Trim();

			if (command.Equals("/s", StringComparison.OrdinalIgnoreCase) || command.Equals("/shout", StringComparison.OrdinalIgnoreCase))
				return Switch(__instance, Channel.Shout);

			if (command.StartsWith("/shout ", StringComparison.OrdinalIgnoreCase))
			{
				__instance.TryRunCommand("s " + command.Substring("/shout ".Length).TrimStart(), false, false);
				return false;
			}

			if (command.Equals("/say", StringComparison.OrdinalIgnoreCase))
				return Switch(__instance, Channel.Say);

			if (typed.Length > 0 && typed[0] != '/' && Current == Channel.Shout)
			{
				__instance.TryRunCommand("s " + typed, false, false);
				return false;
			}

			return true;
		}

		private static bool Switch(Chat chat, Channel channel)
		{
			Current = channel;
			chat.AddString(channel == Channel.Shout
				? "<color=#B0B0B0>Channel: Shout. Your messages reach everyone. /say to talk nearby.</color>"
				: "<color=#B0B0B0>Channel: Say. Your messages reach players within 15 m. /s or /shout to shout.</color>");
			return false;
		}
	}
}
