// Encrypted .tmpl templates hide the program's own resources, and this build holds no decoder for
// them: Decrypt refuses every .tmpl template, and the Nessus and Excel to Word workers report that
// as a failure. A .docx template is to be chosen instead.
using System;

namespace NessusReport.Utility
{
    public static class Encrypter
    {
        public static void Decrypt(string source, string target)
        {
            throw new NotSupportedException("The encrypted template " + source + " cannot be opened: choose a .docx template.");
        }
    }
}
