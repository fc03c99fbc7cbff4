// Stand-in for the maker's ILStandardLIB: the application flags, the string and table helpers that
// src/ calls, and a plain stand-in for the host application's global object.
using System;
using System.Data;
using System.Linq;
using ILVSLib;

namespace ILStandardLIB
{
    public static class ilLIB
    {
        public static AppFlags AppFlags = new AppFlags();

        public static ApplicationGlobalObject ApplicationGlobalObject = new ApplicationGlobalObject();

        /// <summary>The value of name=value in text, tokens split by separator; String.Empty when absent.</summary>
        public static string ReadToken(string name, string text, string separator)
        {
            return (text ?? "").Split(new[] { separator }, StringSplitOptions.None).Select(t => t.Split(new[] { '=' }, 2))
                .Where(t => t.Length == 2 && t[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(t => t[1].Trim()).FirstOrDefault() ?? String.Empty;
        }

        public static int ToInt(string text, int defaultValue)
        {
            int value;
            return Int32.TryParse(text, out value) ? value : defaultValue;
        }

        /// <summary>Throws for a state that should not happen.</summary>
        public static void ThrowExceptionSNH(string message)
        {
            throw new InvalidOperationException(message);
        }

        /// <summary>The columns named in columnNames (';' between names) become editable, the others read-only.</summary>
        public static void SetColumnsToEditable(DataTable table, string columnNames)
        {
            string[] editable = columnNames.Split(';');
            foreach (DataColumn dc in table.Columns)
                dc.ReadOnly = !editable.Contains(dc.ColumnName, StringComparer.OrdinalIgnoreCase);
        }
    }

    public class AppFlags
    {
        public string UserGID;
        public bool IsStandAlone, DisableUserLogin, ShowServerName, DisableDeleteProject, DisableUserIsAlive, ShowWPCode,
            ShowWPId, DisableUsersEdit, DisableExportProject, DisableImportProject, ShowAboutForm;
        public int AppTitleId;
    }

    /// <summary>
    /// Plain stand-in for the host application, which can't be had here: it records the datastore whose
    /// sheet figures it was asked to adjust.
    /// </summary>
    public class ApplicationGlobalObject
    {
        public Datastore AdjustedDatastore { get; private set; }

        public void AdjustSheetFigures_AceERP(Datastore datastore)
        {
            AdjustedDatastore = datastore;
        }
    }
}
