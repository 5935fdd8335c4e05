// Plays the host's part: the loader starts the plug-ins, then the game logs the player in, creates the
// chat and runs its frames, here of a tenth of a second. Each line of standard input is typed into the
// chat, or in square brackets is an act of the player's or the game's.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

Chainloader.Start(typeof(VellaBex.Plugin).Assembly, typeof(ConfigurationManager).Assembly);
// A dedicated server has no player and no chat.
if (Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;

var settingsWindow = (ConfigurationManager)Chainloader.PluginInfos["com.bepis.bepinex.configurationmanager"].Instance;
Player.m_localPlayer = new Player();
Hud.instance = new Hud();
Chat chat = new GameObject("Chat").AddComponent<Chat>();
Time.deltaTime = 0.1f;
chat.Update();

for (string line; (line = System.Console.ReadLine()) != null;)
{
	string[] act = line.StartsWith("[") && line.EndsWith("]") ? line.Trim('[', ']').Split(' ') : null;
	switch (act?[0])
	{
		case null:
			Press("Chat");
			System.Console.WriteLine($"placeholder: {((TMPro.TMP_Text)chat.m_input.placeholder).text}");
			chat.m_input.text = line;
			Press("Enter");
			break;
		case "wait":
			for (int frame = 0; frame < float.Parse(act[1]) * 10; frame++) chat.Update();
			break;
		case "up": Press("ScrollChatUp"); break;
		case "down": Press("ScrollChatDown"); break;
		case "map": Minimap.Open = !Minimap.Open; break;
		case "menu": Menu.Open = !Menu.Open; break;
		case "settings": settingsWindow.DisplayingWindow = !settingsWindow.DisplayingWindow; break;
		// A key may have spaces in it: the value is the last word.
		case "set": settingsWindow.Set(string.Join(" ", act.Skip(1).Take(act.Length - 2)), act.Last()); break;
		case "screen": (Screen.width, Screen.height) = (int.Parse(act[1]), int.Parse(act[2])); break;
	}
	chat.Update();
	Show();
}

void Press(string button)
{
	ZInput.Pressed.Add(button);
	chat.Update();
	ZInput.Pressed.Clear();
}

// What the player sees.
void Show()
{
	RectTransform window = chat.m_chatWindow, box = (RectTransform)window.Find("root");
	CanvasGroup group = window.GetComponent<CanvasGroup>();
	System.Console.WriteLine(window.gameObject.activeSelf
		? $"chat shown at opacity {group.alpha:0.00}, clicks {(group.blocksRaycasts ? "caught" : "pass through")}"
		: "chat hidden");
	System.Console.WriteLine($"box {box.sizeDelta.x:0} x {box.sizeDelta.y:0} at {box.anchoredPosition.x:0}, {box.anchoredPosition.y:0}, font {chat.m_output.fontSize}");
	System.Console.WriteLine($"messages:\n{chat.m_output.text}");
	System.Console.WriteLine($"over the head: {chat.m_worldTexts.LastOrDefault()?.m_text}");
	var pins = new List<Chat.WorldTextInstance>();
	chat.GetShoutWorldTexts(pins);
	if (Minimap.Open) System.Console.WriteLine($"shout pins on the map: {string.Join(", ", pins.Select(pin => pin.m_text))}");
}
