/*
 * Holds a suggestion row, a request and response pair for looking up suggestion ids by API_ID, and
 * a reset input that pairs API_ID with REVIEW_ID. Suggestion keeps its stored fields under their
 * JSON names and exposes aliases that share the same backing member. Because each alias's
 * ShouldSerialize method returns false, Newtonsoft writes only the stored name, while reading JSON
 * into either name fills the same value.
 */
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public sealed class SuggestionIdRequest
    {
        /// <summary>
        /// Empty strings and an empty list mean a new request has no null members until something
        /// sets them.
        /// </summary>
        public string CompanyKey { get; set; } = "";
        public string DivisionKey { get; set; } = "";
        public List<int> ApiIds { get; set; } = new();
    }

    public sealed class SuggestionIdResponse
    {
        public int API_ID { get; set; }
        public int Suggestion_ID { get; set; }
        public string EmployeeKey { get; set; } = "";
    }

    public class SyncResetInputIDReview
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public int? API_ID { get; set; }
        public int? REVIEW_ID { get; set; }
    }

    public class Suggestion
    {
        public int? id { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public string? NUM { get; set; }
        public int? Suggestions_ID { get; set; }
        public DateTime? SUGGESTION_DATE { get; set; }
        public string? DESC { get; set; }
        public string? SUGGESTION { get; set; }
        public string? FOLLOWUP_DETAILS { get; set; }
        public bool ACTION_REQUIRED { get; set; }
        public DateTime? ACTION_REMINDER_DATE { get; set; }
        public DateTime? SUGGESTIONS_Last_Modified { get; set; }
        public DateTime? Online_SUGGESTIONS_Modified { get; set; }
        public int? API_ID { get; set; }
        public DateTime? last_modified { get; set; }
        /// <summary>
        /// original_id sits beside id and API_ID as a third nullable id.
        /// </summary>
        public int? original_id { get; set; }
        /// <summary>
        /// The SQL-bridge send's name for NUM, the employee number; only NUM goes into JSON.
        /// </summary>
        public string? Employee { get => NUM; set => NUM = value; }
        public bool ShouldSerializeEmployee() => false;
        /// <summary>
        /// The SQL-bridge send's name for Suggestions_ID, the desktop AUTOKEY; only Suggestions_ID
        /// goes into JSON.
        /// </summary>
        public int? AUTOKEY { get => Suggestions_ID; set => Suggestions_ID = value; }
        /// <summary>
        /// For example, reading AUTOKEY 7 sets Suggestions_ID to 7, and writing back yields
        /// Suggestions_ID 7 with no AUTOKEY key.
        /// </summary>
        public bool ShouldSerializeAUTOKEY() => false;
        public string? SuggestionCategory { get; set; }
        /// <summary>
        /// The SQL-bridge send's column names for SuggestionCategory and SUGGESTION; only those go
        /// into JSON.
        /// </summary>
        public string? Category { get => SuggestionCategory; set => SuggestionCategory = value; }
        public bool ShouldSerializeCategory() => false;
        public string? Suggestion_Note { get => SUGGESTION; set => SUGGESTION = value; }
        public bool ShouldSerializeSuggestion_Note() => false;
        /// <summary>
        /// Department and the nullable bools below have no alias and are written under their own
        /// names. A null bool stays null rather than false.
        /// </summary>
        public string? Department { get; set; }
        public bool? isUploading { get; set; }
        public bool? NoAction { get; set; }
        public bool? NewSubmission { get; set; }
        public bool? ImportantUpdateFromTheOtherSide { get; set; }
    }
}
