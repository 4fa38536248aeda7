/*
 * Looks up Android string resources by name and reports the UI language as a two-letter code.
 * GetString returns the name itself when no resource matches, because GetIdentifier returns 0
 * then.
 */
using Common.Services.Interfaces;
using Android.App;
using Android.Runtime;
using Android.Util;

namespace GalleNix.Droid.Services
{
    public class ResourceService: IResources
    {
        public string GetString(string name)
        {
		int id = Application.Context.Resources.GetIdentifier (name, "string", Application.Context.PackageName);
                if (id != 0) {
                    return Application.Context.GetString (id);
                }
                return name;
        }
        public string GetFirstLanguage()
        {
            return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }
    }
}
