using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace VellaBex;

internal static class PluginInfo
{
	public const string Version = "1.0.1";
}

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
	public const string PluginGuid = "galraren.VellaBex";
	public const string PluginName = "VellaBex";
	public const string PluginVersion = PluginInfo.Version;

	internal static ManualLogSource Log;

	private void Awake()
	{
		// Log is set before anything else, since the patches log through it.
		Log = Logger;
		// Settings are bound even on a server, so the config file is still written there.
		Settings.Bind(Config);

		// Every feature here draws to a screen or patches the chat's layout, none of which exists
		// on a dedicated server, so nothing is patched there.
		if (IsDedicatedServer())
		{
			Logger.LogInfo($"{PluginName} {PluginVersion} loaded on a dedicated server: its features are all client-side, so they're disabled here. Its config file is written so it can be excluded from the Gale profile's export. It's installed on the server so every player's version matches.");
			return;
		}
		// Every patch class in the assembly is applied, including the ones that only matter for
		// the window.
		new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);

		Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
	}

	// ZNet.IsServer() is also true in a single player world, when there's nobody to keep this mod
	// out of.
	private static bool IsDedicatedServer() => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || Application.isBatchMode;
}
