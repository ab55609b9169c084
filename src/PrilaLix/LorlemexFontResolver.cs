/*
 * Supplies PdfSharpCore with font bytes taken from TrueType files embedded in the assembly.
 * ResolveTypeface hands the requested family name back unchanged as the face name, and GetFont
 * then matches two exact face names to embedded resources and reads each into a byte array.
 */
using PdfSharpCore.Fonts;
using System.IO;

namespace PrilaLix
{
    public class LorlemexFontResolver : IFontResolver
    {
        string IFontResolver.DefaultFontName => null;

        public byte[] GetFont(string faceName)
        {
            if (faceName == "#Swedish Gothic Thin")
            {
                Stream stream = GetType().Assembly.GetManifestResourceStream("PrilaLix.Resources.SwedishGothic-Thin.ttf");
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, (int)stream.Length);
                stream.Close();
                return data;
            }
            else if (faceName == "#Swedish Gothic Regular")
            {
                Stream stream = GetType().Assembly.GetManifestResourceStream("PrilaLix.Resources.SwedishGothic-Regular.ttf");
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, (int)stream.Length);
                stream.Close();
                return data;
            }

            // Any other face name yields null.
            return null;
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // Bold and italic flags are ignored, so every style of a family resolves to the same
            // face.
            var info = new FontResolverInfo(familyName);
            return (info);
        }
    }
}
