/*
 * Every LocalizedStrings instance reads the same static LocalizationResources object.
 */
namespace WebSignerResources
{
    public class LocalizedStrings
    {
        private static LocalizationResources _localizedResources = new LocalizationResources();

        /// <summary>
        /// Instance property over a static field, so all instances return one object.
        /// </summary>
        public LocalizationResources LocalizedResources { get { return _localizedResources; } }
    }
}
