using System.Resources;

namespace Common.Core
{
    /// <summary>
    /// The texts shown to the user, from the Language string resources.
    /// </summary>
    public static class LanguageHelper
    {
        private static readonly ResourceManager resources = new ResourceManager("Common.Core.Language", typeof(LanguageHelper).Assembly);

        public static string GetValue(string key)
        {
            return resources.GetString(key);
        }
    }
}
