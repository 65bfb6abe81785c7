/*
 * Looks up localized strings from the Setup.Language resources in this assembly for the current UI
 * culture. It returns null when a key is absent.
 */
using System.Resources;

namespace Setup.Utilites
{
    class LanguageTool
    {
        private static readonly ResourceManager resourceManager = new ResourceManager("Setup.Language", typeof(LanguageTool).Assembly);

        public static string GetResourceString(string key)
        {
            return resourceManager.GetString(key);
        }
    }
}
