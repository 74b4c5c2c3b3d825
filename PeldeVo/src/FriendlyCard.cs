using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PeldeVo
{
    /// <summary>
    /// What <see cref="FriendlyErrorWindow"/> tells the player about a failure: a title, a plain
    /// summary, a category badge, numbered steps to try and a diagnostic code for support.
    /// </summary>
    public sealed class FriendlyCard
    {
        private List<string> _actionSteps = new List<string>();

        /// <summary>Short headline of what failed.</summary>
        public string Title { get; set; }

        /// <summary>What happened, in the player's words where possible.</summary>
        public string Summary { get; set; }

        /// <summary>The area the failure belongs to, shown as a badge.</summary>
        public string Category { get; set; }

        /// <summary>The steps to try, in order; never null (setting null gives an empty list).</summary>
        public List<string> ActionSteps
        {
            get { return _actionSteps; }
            set { _actionSteps = value ?? new List<string>(); }
        }

        /// <summary>The technical detail a player passes on to support.</summary>
        public string DiagnosticCode { get; set; }

        /// <summary>
        /// The card for a caught exception: its message as the summary, its type and message as
        /// the diagnostic code.
        /// </summary>
        public static FriendlyCard FromException(string title, string category, Exception error, params string[] steps)
        {
            return new FriendlyCard
            {
                Title = title,
                Summary = error.Message,
                Category = category,
                ActionSteps = new List<string>(steps),
                DiagnosticCode = error.GetType().FullName + ": " + error.Message
            };
        }

        /// <summary>
        /// The card as plain text for the clipboard: title, category, summary, the numbered steps
        /// and the diagnostic code; empty parts are left out.
        /// </summary>
        public string FormatCardText()
        {
            var text = new StringBuilder();
            text.AppendLine("【" + (Title ?? "") + "】");
            if (!string.IsNullOrEmpty(Category)) text.AppendLine("分類：" + Category);
            if (!string.IsNullOrEmpty(Summary)) text.AppendLine(Summary);
            if (_actionSteps.Count > 0)
            {
                text.AppendLine("建議排除步驟：");
                for (int i = 0; i < _actionSteps.Count; i++)
                    text.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture) + ". " + _actionSteps[i]);
            }
            if (!string.IsNullOrEmpty(DiagnosticCode)) text.AppendLine("診斷碼：" + DiagnosticCode);
            return text.ToString();
        }
    }
}
