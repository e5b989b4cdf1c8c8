// Stand-in for Word's interop assembly (Microsoft.Office.Interop.Word), which no package
// registry serves. It holds only what the program uses: the WdColor type that
// DocStyler.ConvertWdColor casts a BGR integer to.
namespace Microsoft.Office.Interop.Word
{
    public enum WdColor
    {
    }
}
