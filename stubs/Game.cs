// Stand-in for the game's own classes, which belong to the host program and are not rebuilt here: a
// plain chat with its messages and commands, and the state the plug-in reads, which the host sets.
// Nothing goes over a network. The methods the plug-in patches are kept from being inlined, so their
// patches hold wherever they are called from.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Talker : MonoBehaviour
{
	public enum Type { Whisper, Normal, Shout }
}

public class Terminal : MonoBehaviour
{
	protected List<string> m_chatBuffer = new();
	protected int m_scrollHeight;
	public int m_maxVisibleBufferLength = 30;
	public TextMeshProUGUI m_output;
	public TMP_InputField m_input;

	public void AddString(string text)
	{
		m_chatBuffer.Add(text);
		if (m_chatBuffer.Count > m_maxVisibleBufferLength) m_chatBuffer.RemoveRange(0, m_chatBuffer.Count - m_maxVisibleBufferLength);
		UpdateChat();
	}

	/// <summary>Adds a player's message; the game forces a shout into upper case and a whisper into
	/// lower case.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
	{
		if (type == Talker.Type.Shout) text = text.ToUpper();
		else if (type == Talker.Type.Whisper) text = text.ToLowerInvariant();
		AddString($"{user}: {text}");
	}

	/// <summary>Writes all but the newest m_scrollHeight lines, and never fewer than 5.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	protected void UpdateChat()
	{
		int shown = System.Math.Max(m_chatBuffer.Count - m_scrollHeight, System.Math.Min(5, m_chatBuffer.Count));
		m_output.text = string.Concat(m_chatBuffer.Take(shown).Select(line => line + "\n"));
	}

	public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
	{
		string[] words = text.Split(new[] { ' ' }, 2);
		// "s" is the game's shout command: the rest of the line is sent as a shout.
		if (words[0] == "s" && words.Length > 1 && this is Chat chat)
		{
			chat.SendText(Talker.Type.Shout, words[1]);
			return true;
		}
		if (!silentFail) AddString($"Unknown command: {words[0]}");
		return false;
	}
}

public class Chat : Terminal
{
	public static Chat instance;

	public RectTransform m_chatWindow;
	// The time since the newest message.
	private float m_hideTimer;
	public readonly List<WorldTextInstance> m_worldTexts = new();

	public class WorldTextInstance
	{
		public string m_text;
		public Talker.Type m_type;
	}

	/// <summary>Builds the chat's prefab: the window, its box "root" with the background "bkg", the
	/// message box and the input box, closed until the chat key opens it.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Awake()
	{
		instance = this;
		m_chatWindow = Part("window", transform).transform;
		m_chatWindow.anchorMin = m_chatWindow.anchorMax = m_chatWindow.pivot = new Vector2(1f, 0f);
		m_chatWindow.anchoredPosition = new Vector2(-20f, 40f);
		m_chatWindow.sizeDelta = new Vector2(400f, 280f);
		RectTransform root = Part("root", m_chatWindow).transform;
		root.anchorMax = Vector2.one;
		Part("bkg", root).AddComponent<Image>().sprite = new Sprite();
		m_output = Part("output", root).AddComponent<TextMeshProUGUI>();
		m_output.fontSize = 18f;
		m_input = Part("input", root).AddComponent<TMP_InputField>();
		((RectTransform)m_input.transform).sizeDelta = new Vector2(0f, 30f);
		m_input.pointSize = 16f;
		GameObject viewport = Part("viewport", m_input.transform);
		viewport.AddComponent<RectMask2D>();
		m_input.textViewport = viewport.transform;
		TextMeshProUGUI hint = Part("placeholder", viewport.transform).AddComponent<TextMeshProUGUI>();
		hint.text = "Write a message";
		m_input.placeholder = hint;
		m_input.gameObject.SetActive(false);
	}

	private static GameObject Part(string name, Transform parent)
	{
		var part = new GameObject(name);
		part.transform.SetParent(parent);
		return part;
	}

	/// <summary>A frame: the chat key opens the input box, and Enter sends what was typed and closes
	/// it.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Update()
	{
		m_hideTimer += Time.deltaTime;
		if (m_input.gameObject.activeSelf && ZInput.GetButtonDown("Enter"))
		{
			InputText();
			m_input.text = "";
			m_input.gameObject.SetActive(false);
		}
		else if (ZInput.GetButtonDown("Chat")) m_input.gameObject.SetActive(true);
	}

	/// <summary>A line starting with "/" is run as a command; any other is said nearby.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void InputText()
	{
		string text = m_input.text;
		if (text.StartsWith("/")) TryRunCommand(text.Substring(1));
		else SendText(Talker.Type.Normal, text);
	}

	/// <summary>The message comes back from the server to the local player, as everyone's does: in the
	/// chat and over the speaker's head.</summary>
	internal void SendText(Talker.Type type, string text)
	{
		m_hideTimer = 0f;
		AddString("Player", text, type);
		AddInworldText(text, type);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void AddInworldText(string text, Talker.Type type)
	{
		if (type == Talker.Type.Shout) text = text.ToUpper();
		else if (type == Talker.Type.Whisper) text = text.ToLowerInvariant();
		m_worldTexts.Add(new WorldTextInstance { m_text = text, m_type = type });
	}

	/// <summary>The map puts a pin where each of these shouts came from.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void GetShoutWorldTexts(List<WorldTextInstance> texts) => texts.AddRange(m_worldTexts.Where(text => text.m_type == Talker.Type.Shout));
}

public class Console : Terminal
{
	public static bool Open;

	public static bool IsVisible() => Open;
}

public static class Menu
{
	public static bool Open;

	public static bool IsVisible() => Open;
}

public static class TextInput
{
	public static bool Open;

	public static bool IsVisible() => Open;
}

public static class Minimap
{
	public static bool Open, Typing;

	public static bool IsOpen() => Open;
	public static bool InTextInput() => Typing;
}

public class Hud
{
	public static Hud instance;

	public bool m_userHidden;
}

public class Player
{
	public static Player m_localPlayer;

	public bool Intro, Cutscene;

	public bool InIntro() => Intro;
	public bool InCutscene() => Cutscene;
}

// The buttons the host presses in a frame.
public static class ZInput
{
	public static readonly HashSet<string> Pressed = new();

	public static bool GetButtonDown(string name) => Pressed.Contains(name);
}
