/*
 * Looks up the library's strings by key in the embedded resource set named below, using the
 * current UI culture; a key that is not found gives null.
 */
using System.Resources;

namespace Brimerel.TriPlusII.Utilities
{
    /// <summary>
    /// Reads the library's own strings from Resources/Strings.resx.
    /// </summary>
    public static class ResourceUtility
    {
        private static readonly ResourceManager m_ResourceManager = new ResourceManager("Brimerel.TriPlusII.Resources.Strings", typeof(ResourceUtility).Assembly);

        public static string GetString(string key)
        {
            return m_ResourceManager.GetString(key);
        }
    }
}
