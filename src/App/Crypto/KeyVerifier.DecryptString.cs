// Stand-in: the strings that DecryptString gives are hidden and are not decoded in this project.
// It decodes nothing and returns null for every id, so every lookup by such a name finds nothing.
namespace App.Crypto
{
    internal partial class KeyVerifier
    {
        /// <summary>
        /// Stand-in for the decoder of hidden strings: returns null for every id.
        /// </summary>
        internal static string DecryptString(int id)
        {
            return null;
        }
    }
}
