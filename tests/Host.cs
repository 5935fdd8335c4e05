using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in and the game keep static state, and the patches are applied once a process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VellaBex.Tests;

/// <summary>Starts the plug-ins as the example does, once a process, and plays the game's part.</summary>
internal static class Host
{
	internal static readonly StringWriter Log = new();
	internal static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "galraren.VellaBex.cfg");
	internal static readonly ConfigurationManager SettingsWindow;

	static Host()
	{
		System.Console.SetOut(Log);
		if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
		Chainloader.Start(typeof(Plugin).Assembly, typeof(ConfigurationManager).Assembly);
		SettingsWindow = (ConfigurationManager)Chainloader.PluginInfos["com.bepis.bepinex.configurationmanager"].Instance;
	}

	internal static ConfigFile PluginConfig => Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config;

	/// <summary>A new login: the settings and the game's state as at the start, and a new chat that has
	/// run a frame.</summary>
	internal static Chat Login()
	{
		foreach (ConfigEntryBase entry in PluginConfig.Entries) entry.BoxedValue = entry.DefaultValue;
		Console.Open = Menu.Open = TextInput.Open = Minimap.Open = Minimap.Typing = SettingsWindow.DisplayingWindow = false;
		(Screen.width, Screen.height) = (1920, 1080);
		Player.m_localPlayer = new Player();
		Hud.instance = new Hud();
		Chat chat = new GameObject("Chat").AddComponent<Chat>();
		Frame(chat);
		return chat;
	}

	internal static void Frame(Chat chat, float seconds = 0.1f)
	{
		Time.deltaTime = seconds;
		chat.Update();
	}

	internal static void Press(Chat chat, string button)
	{
		ZInput.Pressed.Add(button);
		Frame(chat);
		ZInput.Pressed.Clear();
	}

	internal static void Type(Chat chat, string line)
	{
		Press(chat, "Chat");
		chat.m_input.text = line;
		Press(chat, "Enter");
	}

	internal static string[] Lines(Chat chat) => chat.m_output.text.Split('\n');

	internal static int Patches() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).Sum(info => info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count);
}
