/*
 * Stores one on/off preference, whether a script loads when the app starts, in the settings
 * plugin's current store. It reads as true until a value has been saved.
 */
using System.Collections.Generic;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace Theatre
{
	public static class DeviceAppSettings
	{
		const string LoadScriptUponStartKey = "load_script_upon_start";
		static readonly bool LoadScriptOnStartDefault = true;

		public static bool LoadScriptUponStart
		{
			get { return AppSettings.GetValueOrDefault(LoadScriptUponStartKey, LoadScriptOnStartDefault); }
			set { AppSettings.AddOrUpdateValue(LoadScriptUponStartKey, value); }
		}

		static ISettings AppSettings
		{
			get
			{
				return CrossSettings.Current;
			}
		}

	}

}
