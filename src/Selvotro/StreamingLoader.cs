using SimpleJSON;
using UnityEngine;

namespace Selvotro
{
	/// <summary>
	/// Gives the streaming settings as JSON.
	/// </summary>
	public abstract class StreamingLoaderAbstract
	{
		public abstract JSONNode LoadSettings();
	}

	/// <summary>
	/// Reads the "streaming_settings" resource on first use.
	/// </summary>
	public class RENVIBEXStreamingLoader : StreamingLoaderAbstract
	{
		private JSONNode settings;

		public override JSONNode LoadSettings()
		{
			if (settings == null)
				settings = JSON.Parse(Resources.Load<TextAsset>("streaming_settings").text);
			return settings;
		}
	}

	/// <summary>
	/// Image paths (under AssetsDownloader.dlUrl) and the channel of this build.
	/// </summary>
	public abstract class RENVIBEXStreamingSettingProviderAbstract
	{
		public abstract string GetGemImgPath(string id);
		public abstract string GetMonthCardImgPath(string id);
		public abstract string GetChannel();
	}

	/// <summary>
	/// Settings {"channel", "gemImgPath", "monthCardImgPath"}; each path is a format with the item
	/// id as {0}.
	/// </summary>
	public class RENVIBEXStreamingSettingProvider : RENVIBEXStreamingSettingProviderAbstract
	{
		private readonly StreamingLoaderAbstract loader;

		public RENVIBEXStreamingSettingProvider(StreamingLoaderAbstract loader)
		{
			this.loader = loader;
		}

		public override string GetGemImgPath(string id)
		{
			return string.Format(loader.LoadSettings()["gemImgPath"].Value, id);
		}

		public override string GetMonthCardImgPath(string id)
		{
			return string.Format(loader.LoadSettings()["monthCardImgPath"].Value, id);
		}

		public override string GetChannel()
		{
			return loader.LoadSettings()["channel"].Value;
		}
	}
}
