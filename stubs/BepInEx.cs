// Stand-in for the BepInEx loader, which no registry serves here: it starts plug-ins, gives each a
// logger, and keeps their settings in real config files.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = Version;
		}

		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
	}

	// Dependencies are only declared: the loader here starts what the host hands it.
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		public BepInDependency(string DependencyGUID) { }
	}

	public class PluginInfo
	{
		public BaseUnityPlugin Instance { get; set; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin plugin = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(plugin.Name);
			// The game's folder is the running program's here.
			Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", plugin.GUID + ".cfg"));
		}

		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

		/// <summary>The host's call: each plug-in in the assemblies is created on an object of its own,
		/// which runs its Awake, and recorded under its GUID.</summary>
		public static void Start(params Assembly[] assemblies)
		{
			foreach (Type type in assemblies.SelectMany(assembly => assembly.GetTypes()))
			{
				if (type.GetCustomAttribute<BepInPlugin>() is not { } plugin) continue;
				new ManualLogSource("BepInEx").LogInfo($"Loading [{plugin.Name} {plugin.Version}]");
				PluginInfos[plugin.GUID] = new PluginInfo { Instance = (BaseUnityPlugin)new GameObject(plugin.Name).AddComponent(type) };
			}
		}
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		private readonly string _sourceName;

		public ManualLogSource(string sourceName) => _sourceName = sourceName;

		public void LogInfo(object data) => Log("Info", data);
		public void LogWarning(object data) => Log("Warning", data);

		private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{_sourceName,10}] {data}");
	}
}

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		private readonly string _path;
		// What the file held when it was read, by section and key.
		private readonly Dictionary<(string, string), string> _read = new();
		private readonly List<ConfigEntryBase> _entries = new();

		public ConfigFile(string configPath)
		{
			_path = configPath;
			if (!File.Exists(configPath)) return;

			string section = "";
			foreach (string line in File.ReadAllLines(configPath).Select(line => line.Trim()))
			{
				if (line.StartsWith("[")) section = line.Trim('[', ']');
				else if (!line.StartsWith("#") && line.Contains('='))
				{
					string[] pair = line.Split(new[] { '=' }, 2);
					_read[(section, pair[0].Trim())] = pair[1].Trim();
				}
			}
		}

		public IEnumerable<ConfigEntryBase> Entries => _entries;

		/// <summary>
		/// Section and key are not checked here; BepInEx throws for a key or section holding
		/// characters such as '=', '[' or a line break.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			Bind(section, key, defaultValue, new ConfigDescription(description));

		/// <summary>Gives the setting its value from the file, or its default, and writes the file with
		/// it. A setting bound again is the one bound before.</summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			// A key bound again as another type fails this pattern and is added a second time;
			// BepInEx casts the existing entry and throws.
			if (_entries.FirstOrDefault(entry => entry.Section == section && entry.Key == key) is ConfigEntry<T> bound) return bound;

			var created = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
			_entries.Add(created);
			if (_read.TryGetValue((section, key), out string text)) created.SetSerializedValue(text);
			Save();
			return created;
		}

		/// <summary>
		/// Values read from the file for keys never bound are dropped on the next write; BepInEx
		/// keeps such orphaned entries and writes them back, under a header naming the plug-in.
		/// </summary>
		internal void Save()
		{
			var file = new StringBuilder();
			foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section))
			{
				file.Append($"[{section.Key}]\n");
				foreach (ConfigEntryBase entry in section)
				{
					file.Append($"\n## {entry.Description.Description}\n# Setting type: {entry.SettingType.Name}\n# Default value: {ConfigEntryBase.Serialize(entry.DefaultValue)}\n");
					if (entry.Description.AcceptableValues != null) file.Append(entry.Description.AcceptableValues.ToDescriptionString() + "\n");
					file.Append($"{entry.Key} = {entry.GetSerializedValue()}\n");
				}
				file.Append('\n');
			}
			Directory.CreateDirectory(Path.GetDirectoryName(_path));
			File.WriteAllText(_path, file.ToString());
		}
	}

	public class ConfigDescription
	{
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
			Description = description;
			AcceptableValues = acceptableValues;
		}

		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
		public abstract string ToDescriptionString();
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		private readonly T _minValue, _maxValue;

		/// <summary>
		/// A minimum above the maximum is taken as given; BepInEx throws an ArgumentException for
		/// it.
		/// </summary>
		public AcceptableValueRange(T minValue, T maxValue)
		{
			_minValue = minValue;
			_maxValue = maxValue;
		}

		public override object Clamp(object value) => _minValue.CompareTo(value) > 0 ? _minValue : _maxValue.CompareTo(value) < 0 ? _maxValue : value;
		public override string ToDescriptionString() => $"# Acceptable value range: From {_minValue} to {_maxValue}";
	}

	public abstract class ConfigEntryBase
	{
		protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
		{
			ConfigFile = configFile;
			Section = section;
			Key = key;
			SettingType = settingType;
			DefaultValue = defaultValue;
			Description = description;
		}

		public ConfigFile ConfigFile { get; }
		public string Section { get; }
		public string Key { get; }
		public Type SettingType { get; }
		public object DefaultValue { get; }
		public ConfigDescription Description { get; }
		public abstract object BoxedValue { get; set; }

		public string GetSerializedValue() => Serialize(BoxedValue);

		public void SetSerializedValue(string value) => BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(value);

		internal static string Serialize(object value) => TypeDescriptor.GetConverter(value).ConvertToInvariantString(value);
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private T _value;

		internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
			: base(configFile, section, key, typeof(T), defaultValue, description) => _value = defaultValue;

		public event EventHandler SettingChanged;

		/// <summary>A value out of the setting's range is clamped into it; a new value is written to the
		/// file and announced.</summary>
		public T Value
		{
			get => _value;
			set
			{
				if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
				if (EqualityComparer<T>.Default.Equals(_value, value)) return;

				_value = value;
				ConfigFile.Save();
				SettingChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public override object BoxedValue
		{
			get => Value;
			set => Value = (T)value;
		}
	}
}
