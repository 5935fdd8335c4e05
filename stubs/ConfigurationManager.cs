// Stand-in for the optional settings window mod, which no registry serves here: a plug-in that says
// whether its window is open, and sets a setting from text by its key, as a player does in the window.
// Nothing is drawn.
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;

[BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "1.0")]
public class ConfigurationManager : BaseUnityPlugin
{
	public bool DisplayingWindow { get; set; }

	public void Set(string key, string value) =>
		Chainloader.PluginInfos.Values.SelectMany(info => info.Instance.Config.Entries).First(entry => entry.Key == key).SetSerializedValue(value);
}
