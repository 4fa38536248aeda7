/*
 * Stores the picture-saving, revolve and color-index settings as strings in the injected storage
 * service under fixed keys, and writes booleans with bool.ToString.
 */
namespace GalleNix.Droid
{
	using Common.Services;
	using Common.Services.Interfaces;

	public class SettingsService : ISettingsService
	{
		private const string SavePictureSettingString = "savepictures";
		private const string RevolverSettingString = "revolve";
		private const string ColorIndexSettingString = "colorindex";

		private readonly IStorageService _storageService;

		public SettingsService(IStorageService storageService)
		{
			_storageService = storageService;
		}
		public bool GetPictureSavingSetting()
		{
			var result = _storageService.Get(SavePictureSettingString);
			// A stored "True", or a missing or empty value, gives true; only other stored text,
			// such as "False", gives false. GetRevolveSetting follows the same rule.
			return result == "True" || string.IsNullOrEmpty(result);
		}

		public void SetRevolveSetting(bool newvalue)
		{
			_storageService.Set(RevolverSettingString, newvalue.ToString());
		}

		public bool GetRevolveSetting()
		{
			var result = _storageService.Get(RevolverSettingString);
			return result == "True" || string.IsNullOrEmpty(result);
		}

		public void SetPictureSavingSetting(bool newvalue)
		{
			_storageService.Set(SavePictureSettingString, newvalue.ToString());
		}

		public string GetColorIndexSetting()
		{
			// Returned exactly as stored, with no default for an unset key.
			return _storageService.Get(ColorIndexSettingString);
		}

		public void SetColorIndexSetting(string newvalue)
		{
			_storageService.Set(ColorIndexSettingString, newvalue);
		}
	}
}
