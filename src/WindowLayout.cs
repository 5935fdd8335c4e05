using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VellaBex;

// Resizes and moves the chat window. The game lays the window, its message box and its input box out
// from its own prefab, so this is applied once the game has built them, anchored to the bottom right
// corner.
[HarmonyPatch(typeof(Chat), "Awake")]
internal static class WindowLayout
{
	// How many messages the chat keeps visible.
	private const int MaxMessages = 100;

	// The message box's inset from the input box and the window's edges, in canvas pixels.
	private const float TextPadding = 6f;

	// The longest message that can be typed, in characters.
	private const int MaxMessageLength = 200;

	private static Vector2 _vanillaSize;
	private static float _vanillaBottom;
	private static float _vanillaFontSize;
	private static float _vanillaInputHeight;
	private static float _vanillaInputFontSize;
	private static Vector2Int _laidOutFor;
	private static bool _loggedSettled;

	private static void Postfix(Chat __instance)
	{
		RectTransform window = __instance.m_chatWindow;
		if (window == null || __instance.m_output == null || __instance.m_input == null) return;

		_vanillaSize = window.sizeDelta;
		_vanillaBottom = window.anchoredPosition.y;
		_vanillaFontSize = __instance.m_output.fontSize;
		_vanillaInputHeight = ((RectTransform)__instance.m_input.transform).sizeDelta.y;
		_vanillaInputFontSize = __instance.m_input.pointSize;
		// Raises how many messages the chat keeps, so more are there to scroll back through.
		__instance.m_maxVisibleBufferLength = MaxMessages;
		__instance.m_input.characterLimit = MaxMessageLength;

		Apply(__instance, false);

		// The screen may not have settled yet, so the layout is done again on the next update.
		_laidOutFor = default;
		_loggedSettled = false;
	}

	/// <summary>Applies the current settings to the window without disturbing its other styling.</summary>
	internal static void Refresh()
	{
		// A font size of 0 means Awake hasn't captured the game's values, so Apply would divide by
		// zero.
		if (Chat.instance != null && _vanillaFontSize > 0f) Apply(Chat.instance, false);
	}

	/// <summary>Redoes the layout if the screen is a different size to the last time it was done.</summary>
	internal static void KeepInPlace(Chat chat)
	{
		if (_vanillaFontSize <= 0f) return;
		// Only a changed screen size triggers a relayout; same-sized frames return here.
		if (_laidOutFor.x == Screen.width && _laidOutFor.y == Screen.height) return;

		Apply(chat, !_loggedSettled);
		_loggedSettled = true;
	}

	/// <summary>The message text fills the box above the input box, and the input box is anchored to
	/// its bottom edge, so the whole chat grows upwards with those settings while the box stays
	/// anchored at the bottom right.</summary>
	private static void Apply(Chat chat, bool log)
	{
		// E.g. a setting of 27 with the game's 18 gives 1.5, and the input box grows by the same
		// factor.
		float scale = Settings.FontSize.Value / _vanillaFontSize;
		float inputHeight = _vanillaInputHeight * scale;

		// The box sits in from the bottom-right corner by half the game's own distance from the bottom.
		float inset = _vanillaBottom / 2f;

		Vector2 size = new Vector2(_vanillaSize.x * Settings.Width.Value / 100f, _vanillaSize.y * Settings.Height.Value / 100f);

		RectTransform window = chat.m_chatWindow;

		// The visible box is the window's root child, sized and anchored to the bottom right corner.
		RectTransform root = window.Find("root") as RectTransform;
		if (root != null)
		{
			// The bottom-right anchor and pivot make the width and height settings grow the box
			// leftwards and upwards.
			root.anchorMin = root.anchorMax = root.pivot = new Vector2(1f, 0f);
			root.anchoredPosition = new Vector2(-inset, inset);
			root.sizeDelta = size;

			// The text escapes the messages container upwards once there are more messages than the
			// box can hold, so mask the root to clip it.
			if (root.GetComponent<RectMask2D>() == null) root.gameObject.AddComponent<RectMask2D>();
		}
		// Recorded even if root is missing, so a missing root isn't looked for again every frame.
		_laidOutFor = new Vector2Int(Screen.width, Screen.height);

		// The background is stretched over the whole box and its sprite removed.
		Image background = (root != null ? root : window).Find("bkg")?.GetComponent<Image>();
		if (background != null)
		{
			Fill(background.rectTransform);
			background.sprite = null;
		}

		// The input box runs along the bottom of the box, across its full width.
		RectTransform input = (RectTransform)chat.m_input.transform;
		input.anchorMin = Vector2.zero;
		input.anchorMax = new Vector2(1f, 0f);
		input.pivot = new Vector2(0.5f, 0f);
		input.anchoredPosition = Vector2.zero;
		input.sizeDelta = new Vector2(0f, inputHeight);

		chat.m_input.pointSize = _vanillaInputFontSize * scale;

		// The input's text viewport gets the same small margin the message box uses.
		RectTransform viewport = chat.m_input.textViewport;
		if (viewport != null)
		{
			viewport.offsetMin = new Vector2(TextPadding, viewport.offsetMin.y);
			viewport.offsetMax = new Vector2(-TextPadding, viewport.offsetMax.y);

			// Its mask gets no padding of its own.
			RectMask2D viewportMask = viewport.GetComponent<RectMask2D>();
			if (viewportMask != null) viewportMask.padding = Vector4.zero;
		}

		// The message box, which is everything above the input box.
		TextMeshProUGUI output = chat.m_output;
		RectTransform outputRect = output.rectTransform;
		outputRect.anchorMin = Vector2.zero;
		outputRect.anchorMax = Vector2.one;
		outputRect.pivot = new Vector2(0.5f, 0.5f);
		// The bottom offset equals the input height, so the messages end where the input box
		// starts.
		outputRect.offsetMin = new Vector2(TextPadding, inputHeight);
		outputRect.offsetMax = new Vector2(-TextPadding, -TextPadding);

		// The padding is already in the box's offsets, so the text gets no margin of its own.
		output.margin = Vector4.zero;

		output.fontSize = Settings.FontSize.Value;

		// The message layout depends on the box's size, so the messages are laid out again.
		MessageLayout.Refresh();

		// Logged only on the first relayout after Awake, to record the settled sizes once.
		if (log) Plugin.Log.LogInfo($"Chat window laid out on a {Screen.width} x {Screen.height} screen: box " +
			$"{size.x:0} x {size.y:0}, {inset:0} in from the bottom-right corner, text area " +
			$"{outputRect.rect.width:0} x " +
			$"{outputRect.rect.height:0}, input {inputHeight:0} high, " +
			$"root {(root != null ? "found" : "MISSING")}, window (should match the screen in canvas units) " +
			$"{window.rect.width:0} x {window.rect.height:0}, " +
			$"background {(background != null ? "made even" : "MISSING")}.");
	}

	/// <summary>Fills the whole of a rectangle's parent, for the background.</summary>
	private static void Fill(RectTransform rect)
	{
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.pivot = new Vector2(0.5f, 0.5f);
		rect.offsetMin = Vector2.zero;
		rect.offsetMax = Vector2.zero;
	}
}
