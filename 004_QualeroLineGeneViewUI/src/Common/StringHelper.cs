namespace Qualero.LineGene.View.UI.Common
{
    public static class StringHelper
    {
        /// <summary>
        /// True for null, an empty text or a text of blanks only.
        /// </summary>
        public static bool IsNullOrEmptyOrBackspace(string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }
    }
}
