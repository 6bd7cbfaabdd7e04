/*
 * Data shapes for employee records and for the reply to a batch employee upload. Employee is one
 * flat record that holds every field of PersonalData, JobDetails and Family together with fields
 * of its own, while each of those three classes repeats the keys CompanyKey, DivisionKey and
 * EmployeeKey. EmployeeRead carries only a key and a timestamp. The batch reply and its validation
 * errors bind snake_case and mixed-case JSON names to properties through JsonProperty, so renaming
 * a property leaves its wire name unchanged but editing an attribute changes it.
 */
using Newtonsoft.Json;

namespace NorreRio.Models;

public class Employee
{
    public string? CompanyKey { get; set; }
    public string? DivisionKey { get; set; }
    public string? EmployeeKey { get; set; }
    public string? StaffNo { get; set; }
    public string? StaffName { get; set; }
    public bool Employed { get; set; }
    public string? Email { get; set; }
    public string? Position { get; set; }
    public string? Department { get; set; }
    public string? Num { get; set; }
    public string? EmpName { get; set; }
    public DateTime? Date_Of_Birth { get; set; }
    public string? Sex { get; set; }
    public string? Marital_Status { get; set; }
    public string? Ethnicity { get; set; }
    public string? Physical_Address { get; set; }
    public string? Po_Box { get; set; }
    public string? Town { get; set; }
    public string? Country { get; set; }
    public string? Tel_Home { get; set; }
    public string? Tel_Mobile { get; set; }
    public string? Tel_Office { get; set; }
    public string? Residential_Address { get; set; }
    public string? Blood_Group { get; set; }
    public string? Allergies { get; set; }
    public string? Health_Notes { get; set; }
    public DateTime? Eng_Date { get; set; }
    /// <summary>
    /// The anniversary, probation and expat fields are nullable here but plain int and bool in
    /// JobDetails, as No_Of_Children is in Family, so moving a null from Employee into those
    /// classes needs a chosen default such as 0 or false.
    /// </summary>
    public int? Leave_Anniv { get; set; }
    public int? Sick_Anniv { get; set; }
    public int? Mat_Anniv { get; set; }
    public bool? On_Probation { get; set; }
    public string? Probation_Report { get; set; }
    public DateTime? Confirmation_Date { get; set; }
    public string? Terms_Of_Service { get; set; }
    public bool? Is_Expat { get; set; }
    public string? Passport_Country { get; set; }
    public string? Passport_No { get; set; }
    public DateTime? Visa_Expiry { get; set; }
    public string? Work_Permit_No { get; set; }
    public DateTime? Work_Permit_Expiry { get; set; }
    public string? Visa_Terms { get; set; }
    public string? Immigration_Notes { get; set; }
    public string? Spouse { get; set; }
    public string? Spouse_Id { get; set; }
    public DateTime? Spouse_Id_Date { get; set; }
    public string? Spouse_Id_Place { get; set; }
    public string? Spouse_Emp { get; set; }
    public string? Spouse_Add { get; set; }
    public string? Spouse_Tel { get; set; }
    public int? No_Of_Children { get; set; }
    public string? Childrens_Names { get; set; }
    public string? Next_Of_Kin { get; set; }
    public string? Next_Of_Kin_Address { get; set; }
    public string? Next_Of_Kin_Tel { get; set; }
    public string? Next_Of_Kin_Rel { get; set; }
    public string? Emerg_Contact { get; set; }
    public string? Emerg_Rel { get; set; }
    public string? Emerg_Add { get; set; }
    public string? Emerg_Tel { get; set; }
    /// <summary>
    /// Each section has its own local and online modification stamps here, plus the overall
    /// last_modified; PersonalData, JobDetails and Family carry only one stamp each, spelled
    /// last_Modified.
    /// </summary>
    public DateTime? Employee_Last_Modified { get; set; }
    public DateTime? Personal_Last_Modified { get; set; }
    public DateTime? JobDetails_Last_Modified { get; set; }
    public DateTime? Family_Last_Modified { get; set; }
    public DateTime? Online_Personal_Modified { get; set; }
    public DateTime? Online_JobDetails_Modified { get; set; }
    public DateTime? Online_Family_Modified { get; set; }
    public DateTime? last_modified { get; set; }
}

public class EmployeeRead
{
    /// <summary>
    /// Only the key and the stamp, so reading a list of these skips every other employee field in
    /// the JSON, since Newtonsoft ignores unknown members by default.
    /// </summary>
    public string? EmployeeKey { get; set; }
    public DateTime? last_modified { get; set; }
}

public class EmployeeBatchResponse
{
    /// <summary>
    /// The counts are taken as sent; nothing here ties ReceivedCount to ValidCount plus
    /// InvalidCount, or ProcessedCount to the length of ProcessedEmployeeKeys.
    /// </summary>
    [JsonProperty("received_count")]
    public int ReceivedCount { get; set; }

    [JsonProperty("valid_count")]
    public int ValidCount { get; set; }

    [JsonProperty("invalid_count")]
    public int InvalidCount { get; set; }

    [JsonProperty("processed_count")]
    public int ProcessedCount { get; set; }

    [JsonProperty("skipped_count")]
    public int SkippedCount { get; set; }

    /// <summary>
    /// The lists start empty, so a reply that omits one of them leaves an empty list rather than
    /// null.
    /// </summary>
    [JsonProperty("responses")]
    public List<string> Responses { get; set; } = [];

    [JsonProperty("skipped_employees")]
    public List<string> SkippedEmployees { get; set; } = [];

    [JsonProperty("duplicate_emails")]
    public List<string> DuplicateEmails { get; set; } = [];

    [JsonProperty("validation_errors")]
    public List<EmployeeValidationError> ValidationErrors { get; set; } = [];

    [JsonProperty("processed_employee_keys")]
    public List<string> ProcessedEmployeeKeys { get; set; } = [];
}

public class EmployeeValidationError
{
    /// <summary>
    /// index arrives as a number; StaffNo, StaffName and EmployeeKey are nullable, so an entry that
    /// lacks any of them still deserializes.
    /// </summary>
    [JsonProperty("index")]
    public int Index { get; set; }

    [JsonProperty("StaffNo")]
    public string? StaffNo { get; set; }

    [JsonProperty("StaffName")]
    public string? StaffName { get; set; }

    [JsonProperty("EmployeeKey")]
    public string? EmployeeKey { get; set; }

    /// <summary>
    /// Each entry may hold several field errors, and the list starts empty when the reply omits
    /// errors.
    /// </summary>
    [JsonProperty("errors")]
    public List<EmployeeFieldValidationError> Errors { get; set; } = [];
}

public class EmployeeFieldValidationError
{
    [JsonProperty("field")]
    public string? Field { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Typed as object, so the rejected value keeps the JSON type it had: Newtonsoft yields a
    /// string, long, double, bool or null for a primitive, a JToken for an object or array, and
    /// under default settings a DateTime for a string that looks like an ISO date.
    /// </summary>
    [JsonProperty("input")]
    public object? Input { get; set; }
}

public class PersonalData
{
    public string? CompanyKey { get; set; }
    public string? DivisionKey { get; set; }
    public string? EmployeeKey { get; set; }
    public string? StaffNo { get; set; }
    public string? StaffName { get; set; }
    public DateTime? Date_Of_Birth { get; set; }
    public string? Sex { get; set; }
    public string? Marital_Status { get; set; }
    public string? Ethnicity { get; set; }
    public string? Physical_Address { get; set; }
    public string? Po_Box { get; set; }
    public string? Town { get; set; }
    public string? Country { get; set; }
    public string? Tel_Home { get; set; }
    public string? Tel_Mobile { get; set; }
    public string? Tel_Office { get; set; }
    public string? Residential_Address { get; set; }
    public string? Blood_Group { get; set; }
    public string? Allergies { get; set; }
    public string? Health_Notes { get; set; }
    /// <summary>
    /// Newtonsoft matches names without regard to case when reading, so a JSON last_modified fills
    /// this property, but serializing writes the name back as last_Modified.
    /// </summary>
    public DateTime? last_Modified { get; set; }
}

public class JobDetails
{
    public string? CompanyKey { get; set; }
    public string? DivisionKey { get; set; }
    public string? EmployeeKey { get; set; }
    public DateTime? Eng_Date { get; set; }
    /// <summary>
    /// Plain int and bool, so a section read from JSON without these keys gets 0 and false, which
    /// cannot be told apart from zeros that were actually sent.
    /// </summary>
    public int Leave_Anniv { get; set; }
    public int Sick_Anniv { get; set; }
    public int Mat_Anniv { get; set; }
    public bool On_Probation { get; set; }
    public string? Probation_Report { get; set; }
    public DateTime? Confirmation_Date { get; set; }
    public string? Terms_Of_Service { get; set; }
    public bool Is_Expat { get; set; }
    public string? Passport_Country { get; set; }
    public string? Passport_No { get; set; }
    public DateTime? Visa_Expiry { get; set; }
    public string? Work_Permit_No { get; set; }
    public DateTime? Work_Permit_Expiry { get; set; }
    public string? Visa_Terms { get; set; }
    public string? Immigration_Notes { get; set; }
    public DateTime? last_Modified { get; set; }
}

public class Family
{
    public string? CompanyKey { get; set; }
    public string? DivisionKey { get; set; }
    public string? EmployeeKey { get; set; }
    public string? Spouse { get; set; }
    public string? Spouse_Id { get; set; }
    public DateTime? Spouse_Id_Date { get; set; }
    public string? Spouse_Id_Place { get; set; }
    public string? Spouse_Emp { get; set; }
    public string? Spouse_Add { get; set; }
    public string? Spouse_Tel { get; set; }
    /// <summary>
    /// No_Of_Children and Childrens_Names are independent; nothing here checks that the count
    /// matches the names.
    /// </summary>
    public int No_Of_Children { get; set; }
    public string? Childrens_Names { get; set; }
    public string? Next_Of_Kin { get; set; }
    public string? Next_Of_Kin_Address { get; set; }
    public string? Next_Of_Kin_Tel { get; set; }
    public string? Next_Of_Kin_Rel { get; set; }
    public string? Emerg_Contact { get; set; }
    public string? Emerg_Rel { get; set; }
    public string? Emerg_Add { get; set; }
    public string? Emerg_Tel { get; set; }
    public DateTime? last_Modified { get; set; }
}
