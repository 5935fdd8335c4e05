using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;

namespace VellaBex;

// Rebuilds the chat text on every redraw (after the game's own one): lays the messages out as
// hanging-indent paragraphs, adds a gap between them if asked to, and leaves out lines that won't fit.
[HarmonyPatch(typeof(Terminal), "UpdateChat")]
internal static class MessageLayout
{
	private static readonly MethodInfo UpdateChatMethod = AccessTools.Method(typeof(Terminal), "UpdateChat");

	// TMP's <indent> moves every wrapped line of a message 2 em to the right, and <line-indent>
	// pulls each message's first line back to the margin.
	private const string HangingIndentTags = "<indent=2em><line-indent=-2em>";

	// Roughly half a line.
	private const float MessageGap = 60f;

	/// <summary>
	/// The game's own spacing is stored on the first redraw, so turning the gap off restores it.
	/// </summary>
	private static float? _vanillaParagraphSpacing;

	private static void Postfix(Terminal __instance)
	{
		if (__instance is not Chat || __instance.m_output == null) return;

		TextMeshProUGUI output = __instance.m_output;
		_vanillaParagraphSpacing ??= output.paragraphSpacing;
		output.paragraphSpacing = Settings.SpaceBetweenMessages.Value ? MessageGap : _vanillaParagraphSpacing.Value;

		string indent = Settings.HangingIndent.Value ? HangingIndentTags : "";
		// Trailing newlines are dropped first, so the split gives no empty last line to measure.
		string[] lines = output.text.TrimEnd('\n').Split('\n');
		output.text = indent + FitToWindow(output, indent, lines);
	}

	/// <summary>Finds how many of the earliest lines have to be dropped so that the newest messages
	/// fit in the chat box.</summary>
	private static string FitToWindow(TextMeshProUGUI output, string prefix, string[] lines)
	{
		Rect box = output.rectTransform.rect;
		// Before the box has a size nothing can be measured, so every line is kept.
		if (box.width <= 0f || box.height <= 0f) return string.Join("\n", lines);

		// The drawn height is never longer once lines are dropped, so a binary search can't
		// accidentally keep one that's too tall.
		int lo = 0;
		// At least the newest line is always kept, even if it alone is too tall.
		int hi = lines.Length - 1;
		while (lo < hi)
		{
			int mid = (lo + hi) / 2;
			// The prefix is measured too, because the indent tags change how lines wrap.
			string text = prefix + string.Join("\n", lines, mid, lines.Length - mid);
			// A height of 0 leaves the measured height unbounded, so it reports the full wrapped
			// height.
			if (output.GetPreferredValues(text, box.width, 0f).y <= box.height) hi = mid;
			else lo = mid + 1;
		}

		return string.Join("\n", lines, lo, lines.Length - lo);
	}

	/// <summary>Redraws the messages already on screen, for when a setting that changes how they look
	/// is changed.</summary>
	internal static void Refresh()
	{
		if (Chat.instance != null) UpdateChatMethod.Invoke(Chat.instance, null);
	}
}

// Messages are added through Terminal.AddString, which forces some of them into upper or lower case,
// and the text over a speaker's head goes through Chat.AddInworldText the same way. Both keep the
// message as it was typed instead.
[HarmonyPatch]
internal static class MessagesAsTyped
{
	internal static MethodBase AddStringFromPlayer() =>
		AccessTools.GetDeclaredMethods(typeof(Terminal)).First(m => m.Name == "AddString" && m.GetParameters().Length == 4);

	private static IEnumerable<MethodBase> TargetMethods()
	{
		yield return AddStringFromPlayer();
		yield return AccessTools.Method(typeof(Chat), "AddInworldText");
	}

	private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
	{
		MethodInfo toUpper = AccessTools.Method(typeof(string), nameof(string.ToUpper), Type.EmptyTypes);
		MethodInfo toLower = AccessTools.Method(typeof(string), nameof(string.ToLowerInvariant), Type.EmptyTypes);
		MethodInfo keep = AccessTools.Method(typeof(MessagesAsTyped), nameof(Keep));

		int replaced = 0;
		foreach (CodeInstruction instruction in instructions)
		{
			// Every ToUpper and ToLowerInvariant call in the target is replaced, not just the ones
			// applied to the message.
			if (instruction.Calls(toUpper) || instruction.Calls(toLower))
			{
				// Keep takes and returns the same string, so the stack is left as the replaced
				// instance call left it.
				var replacement = new CodeInstruction(OpCodes.Call, keep);
				// Labels and exception blocks move to the replacement, so branches and try regions
				// still point at it.
				replacement.labels.AddRange(instruction.labels);
				replacement.blocks.AddRange(instruction.blocks);
				replaced++;
				yield return replacement;
			}
			else yield return instruction;
		}

		// A count other than 2 only logs a warning; the patch is still applied.
		if (replaced != 2) Plugin.Log.LogWarning($"Messages as typed: expected 2 forced-case calls in {original.DeclaringType?.Name}.{original.Name}, found {replaced}. A game update may have changed it.");
	}

	private static string Keep(string text) => text;
}

// Each new message scrolls the chat back to the newest one.
[HarmonyPatch]
internal static class ScrollToNewest
{
	private static MethodBase TargetMethod() => MessagesAsTyped.AddStringFromPlayer();

	private static void Prefix(Terminal __instance)
	{
		// Both AddString overloads are on Terminal, so console messages are let through unchanged.
		if (__instance is Chat) ChatWindow.ScrollToBottom(__instance);
	}
}

// Shouts would otherwise flash a pin on the map; the text over a nearby speaker's head still shows.
[HarmonyPatch(typeof(Chat), "GetShoutWorldTexts")]
internal static class HideShoutMapPings
{
	/// <summary>
	/// Returning false skips the game's method, and its world texts, whenever the setting is on.
	/// </summary>
	private static bool Prefix() => !Settings.HideShoutMapPings.Value;
}
