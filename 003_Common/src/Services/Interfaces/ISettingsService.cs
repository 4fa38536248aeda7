/*
 * Gets and sets three user settings: picture saving and revolve as boolean flags, and a color
 * index kept as a string.
 */
namespace Common.Services.Interfaces
{
    public interface ISettingsService
    {
        bool GetPictureSavingSetting();

        void SetPictureSavingSetting(bool newvalue);

        void SetRevolveSetting(bool newvalue);

        bool GetRevolveSetting();

        string GetColorIndexSetting();

        void SetColorIndexSetting(string newvalue);
    }
}
