/*
 * Describes where the updater looks for the latest release and what it reads from it. The
 * OUTRUN_UPDATE_API environment variable overrides the GitHub latest-release API address.
 */
using System;

namespace Outrun.Setup {
	/// <summary>
	/// An empty Repository yields null, so no URL is built. An empty override falls through to the
	/// default.
	/// </summary>
	internal static class UpdateSource { internal const string Repository="TalvoVel/Outrun-Online-Arcade-XBLA-PC-Recomp"; internal const string ZipPrefix="Outrun-Online-Arcade-XBLA-PC-Recomp-v"; internal static string ApiUrl(){string env=Environment.GetEnvironmentVariable("OUTRUN_UPDATE_API");if(!string.IsNullOrEmpty(env))return env;return Repository.Length==0?null:"https://api.github.com/repos/"+Repository+"/releases/latest";} }
	internal sealed class UpdateRelease { internal string Version,ZipName,ZipUrl,Sha256;internal long ZipSize; }
	internal sealed class UpdateException:Exception { internal UpdateException(string message):base(message){} }
}
