// Stand-in for Jotunn, the modding library, which no registry serves here. Its version check runs when
// players join the game's server, which is not rebuilt, so the attribute is only declared.
namespace Jotunn
{
	public class Main
	{
		public const string ModGuid = "com.jotunn.jotunn";
	}
}

namespace Jotunn.Utils
{
	public enum CompatibilityLevel { EveryoneMustHaveMod }

	public enum VersionStrictness { Minor }

	[System.AttributeUsage(System.AttributeTargets.Class)]
	public class NetworkCompatibility : System.Attribute
	{
		public NetworkCompatibility(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
		{
			EnforceModOnClients = enforceMod;
			EnforceSameVersion = enforceVersion;
		}

		public CompatibilityLevel EnforceModOnClients { get; }
		public VersionStrictness EnforceSameVersion { get; }
	}
}
