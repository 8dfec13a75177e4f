/*
 * Turns HL7 codes into display labels by layering lookups. Field names come first from the NHapi
 * model assemblies via reflection, and component and sub-component names from the Hl7Reference
 * data for the requested version. When those give nothing, the built-in tables below are used.
 * Each per-key result, including a miss stored as null, is kept in a concurrent cache keyed by
 * code and version, so reflection and reference reads run once per key. The NHapi assemblies are
 * loaded once under a lock, either early on a background task or on the first field lookup. An
 * omitted version means "2.9", and Z segments skip NHapi and use only the built-in field table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace WelviRo;

/// <summary>
/// Provides human readable names for standard HL7 segments, fields, components, and sub components.
/// </summary>
public static class Hl7FieldNames
{
    #region Segment Names

    /// <summary>
    /// Maps segment codes to display names. All keys are upper case, and GetSegmentName upper-cases
    /// its input first, so "pid" still finds its entry. This table only feeds segment titles. It
    /// does not decide which segments have field tables; that list comes from LegacyFieldNames.
    /// </summary>
    private static readonly Dictionary<string, string> SegmentNames = new()
    {
        { "MSH", "Message Header" },
        { "MSA", "Message Acknowledgment" },
        { "EVN", "Event Type" },
        { "PID", "Patient Identification" },
        { "PD1", "Patient Additional Demographic" },
        { "NK1", "Next of Kin / Associated Parties" },
        { "PV1", "Patient Visit" },
        { "PV2", "Patient Visit - Additional Information" },
        { "ORC", "Common Order" },
        { "OBR", "Observation Request" },
        { "OBX", "Observation Result" },
        { "NTE", "Notes and Comments" },
        { "DG1", "Diagnosis" },
        { "PR1", "Procedures" },
        { "GT1", "Guarantor" },
        { "IN1", "Insurance" },
        { "IN2", "Insurance Additional Information" },
        { "IN3", "Insurance Additional Information, Certification" },
        { "AL1", "Patient Allergy Information" },
        { "TXA", "Transcription Document Header" },
        { "SCH", "Scheduling Activity Information" },
        { "RGS", "Resource Group" },
        { "AIG", "Appointment Information - General Resource" },
        { "AIL", "Appointment Information - Location Resource" },
        { "AIP", "Appointment Information - Personnel Resource" },
        { "RXA", "Pharmacy/Treatment Administration" },
        { "RXE", "Pharmacy/Treatment Encoded Order" },
        { "RXO", "Pharmacy/Treatment Order" },
        { "RXR", "Pharmacy/Treatment Route" },
        { "RXC", "Pharmacy/Treatment Component" },
        { "FT1", "Financial Transaction" },
        { "BLG", "Billing" },
        { "DSC", "Continuation Pointer" },
        { "ERR", "Error" },
        { "QRD", "Query Definition" },
        { "QRF", "Query Filter" },
        { "UAC", "User Authentication Credential" },
        { "ZPV", "Z Patient Visit" }
    };

    #endregion Segment Names

    #region Data Type Names

    /// <summary>
    /// Maps data type codes to descriptions. It is read only by GetDataTypeDescription and, through
    /// it, by FormatCachedDataType. Keys are upper case and lookups upper-case the input first. A
    /// code missing here yields an empty string, which FormatCachedDataType reads as "no
    /// description" and shows the bare code instead.
    /// </summary>
    private static readonly Dictionary<string, string> DataTypeDescriptions = new()
    {
        { "AD", "Address" },
        { "CE", "Coded Element" },
        { "CN", "Composite ID Number and Name" },
        { "CQ", "Composite Quantity with Units" },
        { "CX", "Extended Composite ID with Check Digit" },
        { "DLN", "Drivers License Number" },
        { "DR", "Date/Time Range" },
        { "DT", "Date" },
        { "DTM", "Date/Time" },
        { "EI", "Entity Identifier" },
        { "FC", "Financial Class" },
        { "FN", "Family Name" },
        { "FT", "Formatted Text" },
        { "GTS", "General Timing Specification" },
        { "HD", "Hierarchic Designator" },
        { "ID", "Coded Value for HL7 Defined Tables" },
        { "IS", "Coded Value for User-Defined Tables" },
        { "JCC", "Job Code/Class" },
        { "LA1", "Location with Address Variation 1" },
        { "LA2", "Location with Address Variation 2" },
        { "MA", "Multiplexed Array" },
        { "MO", "Money" },
        { "MSG", "Message Type" },
        { "NA", "Numeric Array" },
        { "NDL", "Name with Date and Location" },
        { "NM", "Numeric" },
        { "PL", "Person Location" },
        { "PN", "Person Name" },
        { "PPN", "Performing Person Time Stamp" },
        { "PT", "Processing Type" },
        { "QIP", "Query Input Parameter List" },
        { "QSC", "Query Selection Criteria" },
        { "RCD", "Row Column Definition" },
        { "RI", "Repeat Interval" },
        { "RP", "Reference Pointer" },
        { "SAD", "Street Address" },
        { "SI", "Sequence ID" },
        { "SN", "Structured Numeric" },
        { "SPS", "Specimen Source" },
        { "ST", "String" },
        { "TM", "Time" },
        { "TN", "Telephone Number" },
        { "TQ", "Timing/Quantity" },
        { "TS", "Time Stamp" },
        { "TX", "Text Data" },
        { "VID", "Version Identifier" },
        { "WVI", "Channel Identifier" },
        { "WVS", "Waveform Source" },
        { "XAD", "Extended Address" },
        { "XCN", "Extended Composite ID Number and Name" },
        { "XON", "Extended Composite Name and Number for Organizations" },
        { "XPN", "Extended Person Name" },
        { "XTN", "Extended Telecommunication Number" }
    };

    #endregion Data Type Names

    #region Field Names

    /// <summary>
    /// Holds the built-in field names: segment code, then 1-based field index, then name. It is
    /// consulted after the NHapi lookup gives nothing, and it is the only source for Z segments.
    /// Lookups use the segment string exactly as passed, with the default case-sensitive comparer,
    /// so only upper-case codes match. Its keys are also what GetKnownSegments returns. A gap in an
    /// inner map makes callers print a "SEG-n" label for that index.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<int, string>> LegacyFieldNames = new()
    {
        { "ACC", new() { { 1, "Accident Date/Time" }, { 2, "Accident Code" }, { 3, "Accident Location" }, { 4, "Auto Accident State" }, { 5, "Accident Job Related Indicator" }, { 6, "Accident Death Indicator" }, { 7, "Entered By" }, { 8, "Accident Description" }, { 9, "Brought In By" }, { 10, "Police Notified Indicator" }, { 11, "Accident Address" }, { 12, "Degree of Injury" }, { 13, "Accident Number" } } },
        { "AL1", new() { { 1, "Set ID" }, { 2, "Allergen Type Code" }, { 3, "Allergen Code/Mnemonic/Description" }, { 4, "Allergy Severity Code" }, { 5, "Allergy Reaction Code" }, { 6, "Identification Date" } } },
        { "AIG", new() { { 1, "Set ID" }, { 2, "Segment Action Code" }, { 3, "Resource ID" }, { 4, "Resource Type" }, { 5, "Resource Group" }, { 6, "Resource Quantity" }, { 7, "Resource Quantity Units" }, { 8, "Start Date/Time" }, { 9, "Start Date/Time Offset" }, { 10, "Start Date/Time Offset Units" }, { 11, "Duration" }, { 12, "Duration Units" }, { 13, "Allow Substitution Code" }, { 14, "Filler Status Code" } } },
        { "AIL", new() { { 1, "Set ID" }, { 2, "Segment Action Code" }, { 3, "Location Resource ID" }, { 4, "Location Type" }, { 5, "Location Group" }, { 6, "Start Date/Time" }, { 7, "Start Date/Time Offset" }, { 8, "Start Date/Time Offset Units" }, { 9, "Duration" }, { 10, "Duration Units" }, { 11, "Allow Substitution Code" }, { 12, "Filler Status Code" } } },
        { "AIP", new() { { 1, "Set ID" }, { 2, "Segment Action Code" }, { 3, "Resource ID" }, { 4, "Resource Type" }, { 5, "Resource Group" }, { 6, "Start Date/Time" }, { 7, "Start Date/Time Offset" }, { 8, "Start Date/Time Offset Units" }, { 9, "Duration" }, { 10, "Duration Units" }, { 11, "Allow Substitution Code" }, { 12, "Filler Status Code" } } },
        { "APR", new() { { 1, "Change Reason" }, { 2, "Pricing Rule" }, { 3, "Adjustment Reason(s)" }, { 4, "Adjustment Amount" } } },
        { "ARV", new() { { 1, "Set ID" }, { 2, "Access Restriction Value" }, { 3, "Access Restriction Reason" }, { 4, "Access Override Reason" }, { 5, "Access Restriction Effective Date" }, { 6, "Expiration Date" }, { 7, "Access Restriction Status" } } },
        { "AUT", new() { { 1, "Authorizing Payor Plan ID" }, { 2, "Authorizing Payor Company" }, { 3, "Authorization Effective Date" }, { 4, "Authorization Expiration Date" }, { 5, "Authorization Requestor Name" }, { 6, "Authorization Source" }, { 7, "Reimbursement Limit" }, { 8, "Requested Number of Treatments" }, { 9, "Authorized Number of Treatments" }, { 10, "Process Date" } } },
        { "AIS", new() { { 1, "Set ID" }, { 2, "Segment Action Code" }, { 3, "Univeral Service Ident" }, { 4, "Start Date/Time" }, { 5, "Start Date/Time Offset" }, { 6, "Start Date/Time Offset Units" }, { 7, "Duration" }, { 8, "Duration Units" }, { 9, "Allow Substitution Code" }, { 10, "Filler Status Code" }, { 11, "Placer Supplemental Service Information" }, { 12, "Filler Supplemental Service Information" } } },
        { "BHS", new() { { 1, "Batch Field Separator" }, { 2, "Batch Encoding Characters" }, { 3, "Batch Sending Application" }, { 4, "Batch Sending Facility" }, { 5, "Batch Receiving Application" }, { 6, "Batch Receiving Facility" }, { 7, "Batch Creation Date/Time" }, { 8, "Batch Security" }, { 9, "Batch Name/ID/Type" }, { 10, "Batch Comment" }, { 11, "Batch Control ID" }, { 12, "Reference Batch Control ID" }, { 13, "Batch Sending Network Address" }, { 14, "Batch Receiving Network Address" } } },
        { "BLC", new() { { 1, "Blood Product Code" }, { 2, "Blood Amount" }, { 3, "Units" } } },
        { "BLG", new() { { 1, "When To Charge" }, { 2, "Charge Type" }, { 3, "Account ID" }, { 4, "Charge Type Reason" }, { 5, "Charge Class" } } },
        { "BPO", new() { { 1, "Set ID" }, { 2, "Blood Product" }, { 3, "Quantity/Dispense(s)" }, { 4, "Amount" }, { 5, "Units" }, { 6, "Collection Start" }, { 7, "Datetime Needed" }, { 8, "Special Transport Requirements" }, { 9, "Confidentiality Code" } } },
        { "BPX", new() { { 1, "Set ID" }, { 2, "Action Code" }, { 3, "Donation ID" }, { 4, "Component Code" }, { 5, "Component Class" }, { 6, "Unique Product ID" }, { 7, "Volume" }, { 8, "Volume Units" }, { 9, "Expiration Date/Time" }, { 10, "Donation Date/Time" }, { 11, "Donation Type" }, { 12, "Collection Procedure" }, { 13, "Donor Type" }, { 14, "Donation Duration" }, { 15, "Donation Intensity" } } },
        { "BTS", new() { { 1, "Batch Message Count" }, { 2, "Batch Comment" }, { 3, "Batch Totals" } } },
        { "BTX", new() { { 1, "Request Flag" }, { 2, "Action Code" }, { 3, "Unique Product ID" }, { 4, "Bar Code Product ID" }, { 5, "Count" }, { 6, "Expiration Date/Time" }, { 7, "Blood Group" }, { 8, "Special Testing" }, { 9, "Antigens Positive" }, { 10, "Antibodies" }, { 11, "Reason for Request" }, { 12, "Result Submission Type" }, { 13, "Product Classification" }, { 14, "Serial Number" }, { 15, "Segment Unique ID" } } },
        { "CDM", new() { { 1, "Primary Key Value - CDM" }, { 2, "Charge Code Alias" }, { 3, "Charge Code Description" }, { 4, "Charge Code Short Description" }, { 5, "Description Override Indicator" }, { 6, "Exploding Charges" }, { 7, "Procedure Code" }, { 8, "Active/Inactive Flag" }, { 9, "Inventory Number" }, { 10, "Resource Load" }, { 11, "Contract Number" }, { 12, "Contract Organization" } } },
        { "CER", new() { { 1, "Set ID" }, { 2, "Serial Number" }, { 3, "Version" }, { 4, "Granting Authority" }, { 5, "Issuing Authority" }, { 6, "Signature Authority" }, { 7, "Granting Country" }, { 8, "Granting State/Province" }, { 9, "Granting County/Parish" }, { 10, "Certificate Type" }, { 11, "Certificate Domain" }, { 12, "Subject ID" }, { 13, "Subject Name" }, { 14, "Subject Directory Attribute Extension" }, { 15, "Subject Public Key Info" }, { 16, "Authority Key Identifier" }, { 17, "Basic Constraint" }, { 18, "CRL Distribution Point" }, { 19, "Jurisdiction Country" }, { 20, "Jurisdiction State/Province" }, { 21, "Jurisdiction County/Parish" }, { 22, "Jurisdiction Breadth" }, { 23, "Granting Date" }, { 24, "Issuing Date" }, { 25, "Activation Date" }, { 26, "Inactivation Date" }, { 27, "Expiration Date" }, { 28, "Renewal Date" }, { 29, "Revocation Date" }, { 30, "Revocation Reason Code" }, { 31, "Certificate Status Code" }, { 32, "Certificate Status Change Reason Code" }, { 33, "Certificate Class" }, { 34, "Sampled Certificate" }, { 35, "Certificate Blocking" } } },
        { "CON", new() { { 1, "Set ID" }, { 2, "Consent Type" }, { 3, "Consent Form ID" }, { 4, "Consenter ID" }, { 5, "Consent Template" }, { 6, "Consent Topic" }, { 7, "Consent Status" }, { 8, "Consent Authorizations" }, { 9, "Consent Directive" }, { 10, "Consent Date/Time" }, { 11, "Consent Start Date/Time" }, { 12, "Consent Duration" }, { 13, "Consent Duration Units" }, { 14, "Consent Expiration Date/Time" }, { 15, "Consent Expiration Reason Code" }, { 16, "Consent Mode" }, { 17, "Inactivation Date/Time" }, { 18, "Inactivation Reason Code" }, { 19, "Reference Consent ID" }, { 20, "Action" }, { 21, "Bypass/Ignore Reason Code" }, { 22, "Consent Disclosure Level" }, { 23, "Device Number" }, { 24, "Bypass Authorized By" }, { 25, "Verification" }, { 26, "Witness ID" } } },
        { "CNS", new() { { 1, "Beginning Column Number" }, { 2, "Ending Column Number" } } },
        { "CNT", new() { { 1, "Quantity Code" }, { 2, "Quantity" }, { 3, "Description" }, { 4, "Types Of Integral Units" }, { 5, "Integral Unit of Measure" }, { 6, "Sum Of Integral Units" }, { 7, "Non-Specific Sum Of Integral Units" }, { 8, "Dimension Name" }, { 9, "Dimension Value" }, { 10, "Units Of Transformation" }, { 11, "Parent Count Code" }, { 12, "Parent Count Value" }, { 13, "Parent Count Identifier" }, { 14, "Ancestor Count Code" }, { 15, "Ancestor Count Identifier" }, { 16, "Ancestor Count Text" }, { 17, "Ancestor Count Value" }, { 18, "LOINC Code of Measurement" }, { 19, "LOINC Property of Measurement" }, { 20, "Device To Which Measurement Applies" }, { 21, "Device Component To Which Measurement Applies" }, { 22, "LOINC Short Name" } } },
        { "CSP", new() { { 1, "Study Phase Identifier" }, { 2, "Date/Time Study Phase Began" }, { 3, "Date/Time Study Phase Ended" }, { 4, "Study Phase Evaluability" } } },
        { "CSR", new() { { 1, "Sponsor Study ID" }, { 2, "Alternate Study ID" }, { 3, "Institution Registering the Patient" }, { 4, "Sponsor Patient ID" }, { 5, "Alternate Patient ID - CSR" }, { 6, "Date/Time of Patient Study Registration" }, { 7, "Person Performing Study Registration" }, { 8, "Study Authorizing Provider" }, { 9, "Date/Time Patient Study Consent Signed" }, { 10, "Patient Study Eligibility Status" }, { 11, "Study Randomization Date/Time" }, { 12, "Randomized Study Arm" }, { 13, "Stratum for Study Randomization" }, { 14, "Patient Evaluability Status" }, { 15, "Date/Time Ended Study" }, { 16, "Reason Ended Study" }, { 17, "Amount of Study Drug at Home" }, { 18, "Amount of Study Drug Dispensed" }, { 19, "Pharmacy Returned Study Drug" }, { 20, "Amount of Study Drug Returned" }, { 21, "Amount of Study Drug Returned Units" }, { 22, "Patient Medication Compliance" }, { 23, "Amount of Study Drug Given to Patient" }, { 24, "Patient Drug Given Units" }, { 25, "Study Patient Lost to Follow-Up" }, { 26, "Response at Time Study Discontinued/Completed" }, { 27, "Off Study Therapy Form Completed" }, { 28, "Off Study Date" }, { 29, "Off Study Therapy Complete" }, { 30, "Off Study Disease Form Completed" }, { 31, "Off Study Disease Form Date" }, { 32, "Post Study Followup Interviewed" }, { 33, "Post Study Followup Interview Date" }, { 34, "Post Study Followup Patient Status" }, { 35, "Post Study Followup Survival Date" }, { 36, "Post Study Followup Date Disease Progression" }, { 37, "Post Study Retreatment" }, { 38, "Post Study Date/Time Retreated" }, { 39, "Post Study Retreatment Description" }, { 40, "Post Study Retreatment Completed" } } },
        { "CSS", new() { { 1, "Section Column Number" }, { 2, "Section Start Line Number" }, { 3, "Section Ending Line Number" } } },
        { "CTD", new() { { 1, "Context Identifier" } } },
        { "CTI", new() { { 1, "Sponsor Study ID" }, { 2, "Study Phase Identifier" }, { 3, "Study Scheduled Time Point" } } },
        { "CTR", new() { { 1, "Query Tag" }, { 2, "Response Tag" }, { 3, "Quantity Limited Request" }, { 4, "Response Level Code" } } },
        { "DB1", new() { { 1, "Set ID" }, { 2, "Disabled Person Code" }, { 3, "Disabled Person Identifier" }, { 4, "Disabled Indicator" }, { 5, "Disability Start Date" }, { 6, "Disability End Date" }, { 7, "Disability Return to Work Date" }, { 8, "Disability Unable to Work Date" } } },
        { "DG1", new() { { 1, "Set ID" }, { 2, "Diagnosis Coding Method" }, { 3, "Diagnosis Code" }, { 4, "Diagnosis Description" }, { 5, "Diagnosis Date/Time" }, { 6, "Diagnosis Type" }, { 7, "Major Diagnostic Category" }, { 8, "Diagnostic Related Group" }, { 9, "DRG Approval Indicator" }, { 10, "DRG Grouper Review Code" }, { 11, "Outlier Type" }, { 12, "Outlier Days" }, { 13, "Outlier Cost" }, { 14, "Grouper Version And Type" }, { 15, "Diagnosis Priority" }, { 16, "Diagnosing Clinician" }, { 17, "Diagnosis Classification" }, { 18, "Confidential Indicator" }, { 19, "Attestation Date/Time" }, { 20, "Diagnosis Identifier" }, { 21, "Diagnosis Action Code" }, { 22, "Parent Diagnosis" }, { 23, "DRG CCL Value Code" } } },
        { "DSC", new() { { 1, "Continuation Pointer" }, { 2, "Continuation Style" } } },
        { "DSP", new() { { 1, "Set ID" }, { 2, "Display Level" }, { 3, "Data Line" }, { 4, "Logical Break Point" }, { 5, "Result ID" } } },
        { "DST", new() { { 1, "Daylight Savings Time Start" }, { 2, "Daylight Savings Time End" }, { 3, "Daylight Savings Time Entry" } } },
        { "ECD", new() { { 1, "Reference Command Number" }, { 2, "Remote Control Command" }, { 3, "Response Required" }, { 4, "Requested Completion Time" } } },
        { "EDU", new() { { 1, "Set ID" }, { 2, "Academic Degree" }, { 3, "Academic Degree Program Date Range" }, { 4, "Academic Degree Program Participation Date Range" }, { 5, "Academic Degree Granted Date" }, { 6, "School" }, { 7, "Major Field of Study" } } },
        { "EQL", new() { { 1, "Query Tag" }, { 2, "Query/Response Format Code" }, { 3, "EQL Query Name" }, { 4, "EQL Query Statement" } } },
        { "EQP", new() { { 1, "Event Qualifier" }, { 2, "File Name" } } },
        { "EQU", new() { { 1, "Equipment Instance Identifier" }, { 2, "Event Date/Time" }, { 3, "Equipment State" }, { 4, "Local Remote Control State" }, { 5, "Alert Level" }, { 6, "Testing/Calibration/Maintenance (TCM) Data" }, { 7, "Container ID" } } },
        { "ERR", new() { { 1, "Error Code and Location" }, { 2, "Error Location" }, { 3, "HL7 Error Code" }, { 4, "Error Message" } } },
        { "ERQ", new() { { 1, "Query Tag" }, { 2, "Query/Response Format Code" }, { 3, "ERQ Input Event Type" }, { 4, "ERQ Input Field List" }, { 5, "ERQ Selection Criterion List" }, { 6, "ERQ Display Field List" } } },
        { "EVN", new() { { 1, "Event Type Code" }, { 2, "Recorded Date/Time" }, { 3, "Date/Time Planned Event" }, { 4, "Event Reason Code" }, { 5, "Operator ID" }, { 6, "Event Occurred" }, { 7, "Event Facility" } } },
        { "FAC", new() { { 1, "Facility ID" }, { 2, "Facility Type" }, { 3, "Facility Address" }, { 4, "Facility Telecommunication" }, { 5, "Contact Person" }, { 6, "Contact Title" }, { 7, "Contact Address" }, { 8, "Contact Telecommunication" }, { 9, "Signature Authority" }, { 10, "Signature Authority Title" }, { 11, "Signature Authority Address" }, { 12, "Signature Authority Telecommunication" } } },
        { "FHS", new() { { 1, "File Field Separator" }, { 2, "File Encoding Characters" }, { 3, "File Sending Application" }, { 4, "File Sending Facility" }, { 5, "File Receiving Application" }, { 6, "File Receiving Facility" }, { 7, "File Creation Date/Time" }, { 8, "File Security" }, { 9, "File Name/ID" }, { 10, "File Header Comment" }, { 11, "File Control ID" }, { 12, "Reference File Control ID" } } },
        { "FTS", new() { { 1, "File Batch Count" }, { 2, "File Trailer Comment" } } },
        { "FT1", new() { { 1, "Set ID" }, { 2, "Transaction ID" }, { 3, "Transaction Batch ID" }, { 4, "Transaction Date" }, { 5, "Transaction Posting Date" }, { 6, "Transaction Type" }, { 7, "Transaction Code" }, { 8, "Transaction Description" }, { 9, "Transaction Description - Alt" }, { 10, "Transaction Quantity" }, { 11, "Transaction Amount - Extended" }, { 12, "Transaction Amount - Unit" }, { 13, "Department Code" }, { 14, "Insurance Plan ID" }, { 15, "Insurance Amount" }, { 16, "Assigned Patient Location" }, { 17, "Fee Schedule" }, { 18, "Patient Type" }, { 19, "Diagnosis Code" }, { 20, "Performed By Code" }, { 21, "Ordered By Code" }, { 22, "Unit Cost" }, { 23, "Filler Order Number" }, { 24, "Entered By Code" }, { 25, "Procedure Code" }, { 26, "Procedure Code Modifier" }, { 27, "Advanced Beneficiary Notice Code" }, { 28, "Medically Necessary Duplicate Procedure Reason" }, { 29, "NDC Code" }, { 30, "Payment Reference ID" }, { 31, "Transaction Reference Key" } } },
        { "GOL", new() { { 1, "Action Code" }, { 2, "Action Date/Time" }, { 3, "Goal ID" }, { 4, "Goal Instance ID" }, { 5, "Episode of Care ID" }, { 6, "Goal List Priority" }, { 7, "Goal Established Date/Time" }, { 8, "Expected Goal Achieve Date/Time" }, { 9, "Goal Classification" }, { 10, "Goal Management Discipline" }, { 11, "Current Goal Review Status" }, { 12, "Current Goal Review Date/Time" }, { 13, "Previous Goal Review Date/Time" }, { 14, "Next Goal Review Date/Time" }, { 15, "Goal Review Interval" }, { 16, "Goal Evaluation" }, { 17, "Goal Evaluation Comment" }, { 18, "Goal Life Cycle Status" }, { 19, "Goal Life Cycle Status Date/Time" }, { 20, "Goal Target Type" }, { 21, "Goal Target Name" } } },
        { "GP1", new() { { 1, "Type of Bill Code" }, { 2, "Revenue Code" }, { 3, "Overall Claim Disposition Code" } } },
        { "GP2", new() { { 1, "Revenue Code" }, { 2, "Number of Units" }, { 3, "Charge" }, { 4, "Reimbursement Action Code" }, { 5, "Denial or Rejection Code" } } },
        { "GR1", new() { { 1, "Set ID" }, { 2, "Resource Group ID" } } },
        { "GT1", new() { { 1, "Set ID" }, { 2, "Guarantor Number" }, { 3, "Guarantor Name" }, { 4, "Guarantor Spouse Name" }, { 5, "Guarantor Address" }, { 6, "Guarantor Ph Num - Home" }, { 7, "Guarantor Ph Num - Business" }, { 8, "Guarantor Date/Time of Birth" }, { 9, "Guarantor Administrative Sex" }, { 10, "Guarantor Type" }, { 11, "Guarantor Relationship" }, { 12, "Guarantor SSN" }, { 13, "Guarantor Date - Begin" }, { 14, "Guarantor Date - End" }, { 15, "Guarantor Priority" }, { 16, "Guarantor Employer Name" }, { 17, "Guarantor Employer Address" }, { 18, "Guarantor Employer Phone Num" }, { 19, "Guarantor Employee ID Num" }, { 20, "Guarantor Employment Status" }, { 21, "Guarantor Organization Name" }, { 22, "Guarantor Billing Hold Flag" }, { 23, "Guarantor Credit Rating Code" }, { 24, "Guarantor Death Date And Time" }, { 25, "Guarantor Death Flag" }, { 26, "Guarantor Charge Adjustment Code" }, { 27, "Guarantor Household Annual Income" }, { 28, "Guarantor Household Size" }, { 29, "Guarantor Employer ID" }, { 30, "Guarantor Employment Status Code" }, { 31, "Guarantor Contact Person Name" }, { 32, "Guarantor Contact Person Ph Num" }, { 33, "Guarantor Contact Reason" }, { 34, "Guarantor Contact Relationship" }, { 35, "Guarantor Job Title" }, { 36, "Guarantor Job Code/Class" }, { 37, "Guarantor Employer's Health Plan ID" }, { 38, "Guarantor Employer's Health Insured ID" } } },
        { "ICD", new() { { 1, "Intellectual Property" }, { 2, "Status of Evaluation Code" }, { 3, "Submitted Order of Procedure" }, { 4, "Planned Date for Clinical Trial Request" }, { 5, "Planned Stop Date for Clinical Trial Request" }, { 6, "Priority of Clinical Trial Request" }, { 7, "Category of Clinical Trial Permission" }, { 8, "Patient Class" }, { 9, "Patient Is In Hospital" }, { 10, "Patient Is In Outpatient" }, { 11, "Patient Is Newborn" }, { 12, "Confidentiality-Named Copyrights Code" }, { 13, "Value Level" }, { 14, "Value Level Effective Date" } } },
        { "IIM", new() { { 1, "Primary Key Value - IIM" }, { 2, "Service Item Code" }, { 3, "Inventory Number" }, { 4, "Inventory Lot Number" }, { 5, "Inventory Expiration Date" }, { 6, "Inventory Manufacturer Name" }, { 7, "Inventory Location" }, { 8, "Inventory Received Date" }, { 9, "Inventory Received Quantity" }, { 10, "Inventory Received Quantity Unit" }, { 11, "Inventory Received Item Cost" }, { 12, "Inventory Invoice Number" }, { 13, "Inventory Currency" } } },
        { "IN1", new() { { 1, "Set ID" }, { 2, "Insurance Plan ID" }, { 3, "Insurance Company ID" }, { 4, "Insurance Company Name" }, { 5, "Insurance Company Address" }, { 6, "Insurance Co Contact Pers" }, { 7, "Insurance Co Phone Number" }, { 8, "Group Number" }, { 9, "Group Name" }, { 10, "Insured's Group Emp ID" }, { 11, "Insured's Group Emp Name" }, { 12, "Plan Effective Date" }, { 13, "Plan Expiration Date" }, { 14, "Authorization Information" }, { 15, "Plan Type" }, { 16, "Name Of Insured" }, { 17, "Insured's Relationship To Patient" }, { 18, "Insured's Date Of Birth" }, { 19, "Insured's Address" }, { 20, "Assignment Of Benifits" }, { 21, "Coordination Of Benefits" }, { 22, "Coord Of Ben. Priority" }, { 23, "Notice Of Admission Flag" }, { 24, "Notice Of Admission Date" }, { 25, "Report Of Eligibility Flag" }, { 26, "Report Of Eligibility Date" }, { 27, "Release Information Code" }, { 28, "Pre-Admit Cert (PAC)" }, { 29, "Verification Date/Time" }, { 30, "Verification By" }, { 31, "Type of Agreement Code" }, { 32, "Billing Status" }, { 33, "Lifetime Reserve Days" }, { 34, "Delay Before L.R. Day" }, { 35, "Company Plan Code" }, { 36, "Policy Number" }, { 37, "Policy Deductible" }, { 38, "Policy Limit - Amount" }, { 39, "Policy Limit - Days" }, { 40, "Room Rate - Semi-Private" }, { 41, "Room Rate - Private" }, { 42, "Insured's Employment Status" }, { 43, "Insured's Sex" }, { 44, "Insured's Employer's Address" }, { 45, "Verification Status" }, { 46, "Prior Insurance Plan ID" }, { 47, "Coverage Type" } } },
        { "IN2", new() { { 1, "Insured's Employee ID" }, { 2, "Insured's Social Security Number" }, { 3, "Insured's Employer's Name and ID" }, { 4, "Employer Information Data" }, { 5, "Mail Claim Party" }, { 6, "Medicare Health Ins Card Number" }, { 7, "Medicaid Case Name" }, { 8, "Medicaid Case Number" }, { 9, "Military Sponsor Name" }, { 10, "Military ID Number" }, { 11, "Dependent Of Military Recipient" }, { 12, "Military Organization" }, { 13, "Military Station" }, { 14, "Military Service" }, { 15, "Military Rank/Grade" }, { 16, "Military Status" }, { 17, "Military Retire Date" }, { 18, "Military Non-Avail Cert on File" }, { 19, "Baby Coverage" }, { 20, "Combine Baby Bill" }, { 21, "Blood Deductible" }, { 22, "Special Coverage Approval Name" }, { 23, "Special Coverage Approval Title" }, { 24, "Non-Covered Insurance Code" }, { 25, "Payor ID" }, { 26, "Payor Subscriber ID" }, { 27, "Eligibility Source" }, { 28, "Room Coverage Type/Amount" }, { 29, "Policy Type/Amount" }, { 30, "Daily Deductible" }, { 31, "Living Dependency" }, { 32, "Ambulatory Status" }, { 33, "Citizenship" }, { 34, "Primary Language" }, { 35, "Living Arrangement" }, { 36, "Publicity Code" }, { 37, "Protection Indicator" }, { 38, "Student Status" }, { 39, "Religion" }, { 40, "Mother's Maiden Name" }, { 41, "Nationality" }, { 42, "Ethnic Group" }, { 43, "Marital Status" }, { 44, "Insured's Employment Start Date" }, { 45, "Employment Stop Date" }, { 46, "Job Title" }, { 47, "Job Code/Class" }, { 48, "Job Status" }, { 49, "Employer Contact Person Name" }, { 50, "Employer Contact Person Phone Number" }, { 51, "Employer Contact Reason" }, { 52, "Insured's Contact Person Name" }, { 53, "Insured's Contact Person Phone Number" }, { 54, "Insured's Contact Person Reason" }, { 55, "Relationship to the Patient Start Date" }, { 56, "Relationship to the Patient Stop Date" }, { 57, "Insurance Co Contact Reason" }, { 58, "Insurance Co Contact Phone Number" }, { 59, "Policy Scope" }, { 60, "Policy Source" }, { 61, "Patient Member Number" }, { 62, "Guarantor's Relationship to Insured" }, { 63, "Insured's Phone Number - Home" }, { 64, "Insured's Employer Phone Number" }, { 65, "Military Handicapped Program" }, { 66, "Suspend Flag" }, { 67, "Copay Limit Flag" }, { 68, "Stoploss Limit Flag" }, { 69, "Insured Organization Name and ID" }, { 70, "Insured Employer Organization Name and ID" }, { 71, "Race" }, { 72, "Patient's Relationship to Insured" } } },
        { "IN3", new() { { 1, "Set ID" }, { 2, "Certification Number" }, { 3, "Certified By" }, { 4, "Certification Required" }, { 5, "Penalty" }, { 6, "Certification Date/Time" }, { 7, "Certification Modify Date/Time" }, { 8, "Operator" }, { 9, "Certification Begin Date" }, { 10, "Certification End Date" }, { 11, "Days" }, { 12, "Non-Concur Code/Description" }, { 13, "Non-Concur Effective Date/Time" }, { 14, "Physician Reviewer" }, { 15, "Certification Contact" }, { 16, "Certification Contact Phone Number" }, { 17, "Appeal Reason" }, { 18, "Certification Agency" }, { 19, "Certification Agency Phone Number" }, { 20, "Pre-Certification Requirement" }, { 21, "Case Manager" }, { 22, "Second Opinion Date" }, { 23, "Second Opinion Status" }, { 24, "Second Opinion Documentation Received" }, { 25, "Third Opinion Date" }, { 26, "Third Opinion Status" }, { 27, "Third Opinion Documentation Received" }, { 28, "Pre-Authorization Facility ID" }, { 29, "Pre-Authorization Facility Name" }, { 30, "Pre-Authorization Facility Address" }, { 31, "Pre-Authorization Phone Number" }, { 32, "Pre-Authorization Other Phone" }, { 33, "Pre-Authorization Fax Number" }, { 34, "Pre-Authorization Fac Contact Person" }, { 35, "Pre-Authorization Emergency Phone" }, { 36, "Pre-Authorization Contact Reason" }, { 37, "Pre-Authorization Payor ID" }, { 38, "Pre-Authorization Payor Name" }, { 39, "Pre-Authorization Payor Address" }, { 40, "Pre-Authorization Ins Phone Number" }, { 41, "Pre-Authorization Ins Email Address" }, { 42, "Pre-Authorization Ins Fax Number" }, { 43, "Pre-Authorization Ins Contact Person" }, { 44, "Pre-Authorization Ins Contact Reason" }, { 45, "Pre-Authorization Ins Emergency Phone" }, { 46, "Pre-Authorization Ins Emergency Reason" } } },
        { "INV", new() { { 1, "Substance Identifier" }, { 2, "Substance Status" }, { 3, "Substance Type" }, { 4, "Inventory Container Identifier" }, { 5, "Container Carrier Identifier" }, { 6, "Position on Carrier" }, { 7, "Initial Quantity" }, { 8, "Current Quantity" }, { 9, "Available Quantity" }, { 10, "Consumption Quantity" }, { 11, "Quantity Units" }, { 12, "Expiration Date/Time" }, { 13, "First Used Date/Time" }, { 14, "On Board Stability Duration" }, { 15, "Test/Calibration/Maintenance (TCM) Results" } } },
        { "IPC", new() { { 1, "Accession Identifier" }, { 2, "Requested Procedure ID" }, { 3, "Study Instance UID" }, { 4, "Scheduled Procedure Step ID" }, { 5, "Modality" }, { 6, "Protocol Code" } } },
        { "ISD", new() { { 1, "Reference Interaction Number" }, { 2, "Interaction Type Identifier" }, { 3, "Interaction Active State" } } },
        { "IVC", new() { { 1, "Invoice Identifier" }, { 2, "Invoice Date/Time" }, { 3, "Invoice Amount" }, { 4, "Expected DateTime of Patient Discharge" }, { 5, "Estimated Total Charge Amount" }, { 6, "Transaction Tracking Identifier" }, { 7, "Patient Account Number" }, { 8, "Invoicee Type" }, { 9, "Invoicee" } } },
        { "LAN", new() { { 1, "Set ID" }, { 2, "Language Code" }, { 3, "Language Ability Code" }, { 4, "Language Proficiency Code" } } },
        { "LCC", new() { { 1, "Primary Key Value (total composite of 4 keys)" }, { 2, "Location Department" }, { 3, "Accommodation Type" }, { 4, "Charge Code" } } },
        { "LCH", new() { { 1, "Segment Action Code" }, { 2, "Segment Unique Key" }, { 3, "Location Characteristic ID" }, { 4, "Location Characteristic Value" }, { 5, "Location Search List Priority" } } },
        { "LDP", new() { { 1, "Primary Key Value" }, { 2, "Location Department" }, { 3, "Location Service" }, { 4, "Specialty Type" }, { 5, "Valid Patient Classes" }, { 6, "Active/Inactive Flag" }, { 7, "Activation Date" }, { 8, "Inactivation Date" }, { 9, "Inactivation Reason" }, { 10, "Visiting Hours" }, { 11, "Contact Phone" } } },
        { "LED", new() { { 1, "Location (ID)" }, { 2, "Location Department" }, { 3, "Accommodation Type" }, { 4, "Cost Center Code" }, { 5, "Charge Code Alias" }, { 6, "Chargeable Flag" }, { 7, "Active/Inactive Flag" }, { 8, "Activation Date" }, { 9, "Inactivation Date" }, { 10, "Room Equipment" } } },
        { "LOC", new() { { 1, "Primary Key Value" }, { 2, "Location Description" }, { 3, "Location Type" }, { 4, "Organization Name" }, { 5, "Location Address" }, { 6, "Location Phone" }, { 7, "License Number" }, { 8, "Location Equipment" }, { 9, "Location Service Code" }, { 10, "Custodian" }, { 11, "Location Contact Person" }, { 12, "Location Contact Phone" }, { 13, "Admitting Area" }, { 14, "Transportation Mode" }, { 15, "Bed Type" }, { 16, "Building Number" }, { 17, "Floor Number" }, { 18, "Room Number" }, { 19, "Bed Number" } } },
        { "LPR", new() { { 1, "Primary Key Value" }, { 2, "Location Department" }, { 3, "Location Service" }, { 4, "Specialty Type" }, { 5, "Valid Patient Classes" }, { 6, "Active/Inactive Flag" }, { 7, "Activation Date" }, { 8, "Inactivation Date" }, { 9, "Inactivation Reason" }, { 10, "Visiting Hours" }, { 11, "Contact Phone" } } },
        { "LRL", new() { { 1, "Primary Key Value" }, { 2, "Location Department" }, { 3, "Location Service" }, { 4, "Specialty Type" }, { 5, "Valid Patient Classes" }, { 6, "Active/Inactive Flag" }, { 7, "Activation Date" }, { 8, "Inactivation Date" }, { 9, "Inactivation Reason" }, { 10, "Visiting Hours" }, { 11, "Contact Phone" } } },
        { "MFA", new() { { 1, "Record Level Event Code" }, { 2, "MFN Control ID" }, { 3, "Event Completion Date/Time" }, { 4, "MFN Record Level Error Return" }, { 5, "Primary Key Value - MFA" }, { 6, "Primary Key Value Types" }, { 7, "Operator ID - MFA" }, { 8, "Response - MFE" } } },
        { "MFE", new() { { 1, "Record Level Event Code" }, { 2, "MFN Control ID" }, { 3, "Effective Date/Time" }, { 4, "Primary Key Value Type" }, { 5, "Primary Key Value" }, { 6, "Primary Key Value Type" }, { 7, "Primary Key Value" }, { 8, "Primary Key Value Type" }, { 9, "Primary Key Value" }, { 10, "Primary Key Value Type" }, { 11, "Primary Key Value" }, { 12, "Primary Key Value Type" }, { 13, "Primary Key Value" } } },
        { "MFI", new() { { 1, "Master File Identifier" }, { 2, "Master File Application Identifier" }, { 3, "File-Level Event Code" }, { 4, "Entered Date/Time" }, { 5, "Effective Date/Time" }, { 6, "Response Level Code" } } },
        { "MFN", new() { { 1, "Record-Level Event Code" }, { 2, "MFN Control ID" }, { 3, "Effective Date/Time" }, { 4, "Primary Key Value Type" }, { 5, "Primary Key Value" }, { 6, "Primary Key Value Type" }, { 7, "Primary Key Value" }, { 8, "Primary Key Value Type" }, { 9, "Primary Key Value" }, { 10, "Primary Key Value Type" }, { 11, "Primary Key Value" }, { 12, "Primary Key Value Type" }, { 13, "Primary Key Value" } } },
        { "MRG", new() { { 1, "Prior Patient Identifier List" }, { 2, "Prior Alternate Patient ID" }, { 3, "Prior Patient Account Number" }, { 4, "Prior Patient ID" }, { 5, "Prior Visit Number" }, { 6, "Prior Alternate Visit ID" }, { 7, "Prior Patient Name" } } },
        { "MSA", new() { { 1, "Acknowledgment Code" }, { 2, "Message Control ID" }, { 3, "Text Message" }, { 4, "Expected Sequence Number" }, { 5, "Delayed Acknowledgment Type" }, { 6, "Error Condition" } } },
        { "MSH", new() { { 1, "Field Separator" }, { 2, "Encoding Characters" }, { 3, "Sending Application" }, { 4, "Sending Facility" }, { 5, "Receiving Application" }, { 6, "Receiving Facility" }, { 7, "Date/Time of Message" }, { 8, "Security" }, { 9, "Message Type" }, { 10, "Message Control ID" }, { 11, "Processing ID" }, { 12, "Version ID" }, { 13, "Sequence Number" }, { 14, "Continuation Pointer" }, { 15, "Accept Acknowledgment Type" }, { 16, "Application Acknowledgment Type" }, { 17, "Country Code" }, { 18, "Character Set" }, { 19, "Principal Language Of Message" }, { 20, "Alternate Character Set Handling Scheme" } } },
        { "NDS", new() { { 1, "Notification Reference Number" }, { 2, "Notification Date/Time" }, { 3, "Notification Alert Severity" }, { 4, "Notification Code" } } },
        { "NK1", new() { { 1, "Set ID" }, { 2, "Name" }, { 3, "Relationship" }, { 4, "Address" }, { 5, "Phone Number" }, { 6, "Business Phone Number" }, { 7, "Contact Role" }, { 8, "Start Date" }, { 9, "End Date" }, { 10, "Next of Kin/Associated Parties Job Title" }, { 11, "Next of Kin/Associated Parties Job Code/Class" }, { 12, "Next of Kin/Associated Parties Employee Number" }, { 13, "Organization Name - NK1" }, { 14, "Marital Status" }, { 15, "Administrative Sex" }, { 16, "Date/Time of Birth" }, { 17, "Living Dependency" }, { 18, "Ambulatory Status" }, { 19, "Citizenship" }, { 20, "Primary Language" }, { 21, "Living Arrangement" }, { 22, "Publicity Code" }, { 23, "Protection Indicator" }, { 24, "Student Status" }, { 25, "Religion" }, { 26, "Mother's Maiden Name" }, { 27, "Nationality" }, { 28, "Ethnic Group" }, { 29, "Contact Reason" }, { 30, "Contact Person's Name" }, { 31, "Contact Person's Telephone Number" }, { 32, "Contact Person's Address" }, { 33, "Next of Kin/Associated Party's Identifiers" }, { 34, "Job Status" }, { 35, "Race" }, { 36, "Handicap" }, { 37, "Contact Person Social Security Number" }, { 38, "Next of Kin Birth Place" }, { 39, "VIP Indicator" } } },
        { "NPU", new() { { 1, "Bed Location" }, { 2, "Bed Status" } } },
        { "NSC", new() { { 1, "Application Change Type" }, { 2, "Current CPU" }, { 3, "Current Fileserver" }, { 4, "Current Application" }, { 5, "Current Facility" }, { 6, "New CPU" }, { 7, "New Fileserver" }, { 8, "New Application" }, { 9, "New Facility" } } },
        { "NST", new() { { 1, "Statistics Available" }, { 2, "Source Identifier" }, { 3, "Source Type" }, { 4, "Statistics Start" }, { 5, "Statistics End" }, { 6, "Receive Character Count" }, { 7, "Send Character Count" }, { 8, "Messages Received" }, { 9, "Messages Sent" }, { 10, "Checksum Errors Received" }, { 11, "Length Errors Received" }, { 12, "Other Errors Received" }, { 13, "Connect Timeouts" }, { 14, "Receive Timeouts" }, { 15, "Application Control-Level Errors" } } },
        { "NTE", new() { { 1, "Set ID" }, { 2, "Source of Comment" }, { 3, "Comment" }, { 4, "Comment Type" }, { 5, "Entered By" }, { 6, "Entered Date/Time" }, { 7, "Effective Start Date" }, { 8, "Expiration Date" }, { 9, "Coded Comment" } } },
        { "OBR", new() { { 1, "Set ID" }, { 2, "Placer Order Number" }, { 3, "Filler Order Number" }, { 4, "Universal Service ID" }, { 5, "Priority - OBR" }, { 6, "Requested Date/Time" }, { 7, "Observation Date/Time" }, { 8, "Observation End Date/Time" }, { 9, "Collection Volume" }, { 10, "Collector Identifier" }, { 11, "Specimen Action Code" }, { 12, "Danger Code" }, { 13, "Relevant Clinical Information" }, { 14, "Specimen Received Date/Time" }, { 15, "Specimen Source" }, { 16, "Ordering Provider" }, { 17, "Order Callback Phone Number" }, { 18, "Placer Field 1" }, { 19, "Placer Field 2" }, { 20, "Filler Field 1" }, { 21, "Filler Field 2" }, { 22, "Results Rpt/Status Chng - Date/Time" }, { 23, "Charge to Practice" }, { 24, "Diagnostic Serv Sect ID" }, { 25, "Result Status" }, { 26, "Parent Result" }, { 27, "Quantity/Timing" }, { 28, "Result Copies To" }, { 29, "Parent Number" }, { 30, "Transportation Mode" }, { 31, "Reason for Study" }, { 32, "Principal Result Interpreter" }, { 33, "Assistant Result Interpreter" }, { 34, "Technician" }, { 35, "Transcriptionist" }, { 36, "Scheduled Date/Time" }, { 37, "Number of Sample Containers" }, { 38, "Transport Logistics of Collected Samples" }, { 39, "Collector's Comment" }, { 40, "Transport Arrangement Responsibility" }, { 41, "Transport Arranged" }, { 42, "Escort Required" }, { 43, "Planned Patient Transport Comment" }, { 44, "Procedure Code" }, { 45, "Procedure Code Modifier" }, { 46, "Placer Supplemental Service Information" }, { 47, "Filler Supplemental Service Information" }, { 48, "Medically Necessary Duplicate Procedure Reason" }, { 49, "Result Handling" }, { 50, "Parent Universal Service Identifier" } } },
        { "OBX", new() { { 1, "Set ID" }, { 2, "Value Type" }, { 3, "Observation Identifier" }, { 4, "Observation Sub-ID" }, { 5, "Observation Value" }, { 6, "Units" }, { 7, "References Range" }, { 8, "Abnormal Flags" }, { 9, "Probability" }, { 10, "Nature of Abnormal Test" }, { 11, "Observation Result Status" }, { 12, "Effective Date of Reference Range" }, { 13, "User Defined Access Checks" }, { 14, "Date/Time of the Observation" }, { 15, "Producer's ID" }, { 16, "Responsible Observer" }, { 17, "Observation Method" }, { 18, "Equipment Instance Identifier" }, { 19, "Date/Time of the Analysis" } } },
        { "ODS", new() { { 1, "Type" }, { 2, "Services" } } },
        { "ODT", new() { { 1, "Tray Type" }, { 2, "Service Period" } } },
        { "ORC", new() { { 1, "Order Control" }, { 2, "Placer Order Number" }, { 3, "Filler Order Number" }, { 4, "Placer Group Number" }, { 5, "Order Status" }, { 6, "Response Flag" }, { 7, "Quantity/Timing" }, { 8, "Parent Order" }, { 9, "Date/Time of Transaction" }, { 10, "Entered By" }, { 11, "Verified By" }, { 12, "Ordering Provider" }, { 13, "Enterer's Location" }, { 14, "Call Back Phone Number" }, { 15, "Order Effective Date/Time" }, { 16, "Order Control Code Reason" }, { 17, "Entering Organization" }, { 18, "Entering Device" }, { 19, "Action By" }, { 20, "Advanced Beneficiary Notice Code" }, { 21, "Ordering Facility Name" }, { 22, "Ordering Facility Address" }, { 23, "Ordering Facility Phone Number" }, { 24, "Ordering Provider Address" }, { 25, "Order Status Modifier" }, { 26, "Advanced Beneficiary Notice Override Reason" }, { 27, "Filler's Expected Availability Date/Time" }, { 28, "Confidentiality Code" }, { 29, "Order Type" }, { 30, "Enterer Authorization Mode" }, { 31, "Parent Universal Service Identifier" } } },
        { "PD1", new() { { 1, "Living Dependency" }, { 2, "Living Arrangement" }, { 3, "Patient Primary Facility" }, { 4, "Patient Primary Care Provider Name & ID No." }, { 5, "Student Indicator" }, { 6, "Handicap" }, { 7, "Living Will Code" }, { 8, "Organ Donor Code" }, { 9, "Separate Bill" }, { 10, "Duplicate Patient" }, { 11, "Publicity Code" }, { 12, "Protection Indicator" }, { 13, "Protection Indicator Effective Date" }, { 14, "Place of Worship" }, { 15, "Advance Directive Code" }, { 16, "Immunization Registry Status" }, { 17, "Immunization Registry Status Effective Date" }, { 18, "Publicity Code Effective Date" }, { 19, "Military Branch" }, { 20, "Military Rank/Grade" }, { 21, "Military Status" }, { 22, "Advance Directive Last Verified Date" }, { 23, "Retirement Date" }, { 24, "Quality Evaluation Code" } } },
        { "PDA", new() { { 1, "Trauma Center Patient Death Indicator" }, { 2, "Trauma Center Patient Death Facility" }, { 3, "Trauma Center Responsible Observer" }, { 4, "Trauma Center Physician Attestation Indicator" }, { 5, "Trauma Center Death Autopsy Indicator" }, { 6, "Trauma Center Physician of Record Indicator" } } },
        { "PDC", new() { { 1, "Manufacturer/Distributor" }, { 2, "Country" }, { 3, "Brand Name" }, { 4, "Device Family Name" }, { 5, "Generic Name (Specification)" }, { 6, "Model Identifier" }, { 7, "Catalogue" }, { 8, "Other Identifier" }, { 9, "Product Code" }, { 10, "Marketing Basis" }, { 11, "Marketing Approval ID" } } },
        { "PDF", new() { { 1, "Set ID" }, { 2, "Patient Death Date and Time" }, { 3, "Patient Death Cause" }, { 4, "Patient Death Cause Description" }, { 5, "Nature of Post Mortem Exmination" }, { 6, "Patient Death Cause Code" }, { 7, "Cause of Death" }, { 8, "Cause Of Death Code" }, { 9, "Cause of Death Code" } } },
        { "PEO", new() { { 1, "Event Reported" }, { 2, "Event Identifier" }, { 3, "Description of Event Occurrence" }, { 4, "Anatomic Location of Event on Body" }, { 5, "Anatomic Orientation of Body" }, { 6, "Anatomic Qualifier - Direction" }, { 7, "Event Distance from Anatomic Landmark" }, { 8, "Anatomic Qualifier - Direction from Landmark" }, { 9, "Reference Landmark" }, { 10, "Clinical Laterality" }, { 11, "Nature of Evidence" }, { 12, "Event Caused by Exposure" }, { 13, "Probability of Event" }, { 14, "Date/Time of Event" }, { 15, "Toxicity of Event" }, { 16, "Event Resulted In" }, { 17, "Date/Time of Death Related to Event" }, { 18, "Device to which Event Reported" }, { 19, "Setting for Event Occurrence" }, { 20, "Related Codes" }, { 21, "Related Events" } } },
        { "PES", new() { { 1, "Sender Application" }, { 2, "Sender Facility" }, { 3, "Sender CPU" }, { 4, "Sender Action Code" }, { 5, "Security Classification Tag" }, { 6, "Security Handling Instructions" }, { 7, "Special Access Restriction Instructions" } } },
        { "PID", new() { { 1, "Set ID" }, { 2, "Patient ID" }, { 3, "Patient Identifier List" }, { 4, "Alternate Patient ID" }, { 5, "Patient Name" }, { 6, "Mother's Maiden Name" }, { 7, "Date/Time of Birth" }, { 8, "Administrative Sex" }, { 9, "Patient Alias" }, { 10, "Race" }, { 11, "Patient Address" }, { 12, "County Code" }, { 13, "Phone Number" }, { 14, "Phone Number" }, { 15, "Primary Language" }, { 16, "Marital Status" }, { 17, "Religion" }, { 18, "Patient Account Number" }, { 19, "SSN Number - Patient" }, { 20, "Driver's License Number" }, { 21, "Mother's Identifier" }, { 22, "Ethnic Group" }, { 23, "Birth Place" }, { 24, "Multiple Birth Indicator" }, { 25, "Birth Order" }, { 26, "Citizenship" }, { 27, "Veterans Military Status" }, { 28, "Nationality" }, { 29, "Patient Death Date and Time" }, { 30, "Patient Death Indicator" }, { 31, "Identity Unknown Indicator" }, { 32, "Identity Reliability Code" }, { 33, "Last Update Date/Time" }, { 34, "Last Update Facility" }, { 35, "Species Code" }, { 36, "Breed Code" }, { 37, "Strain" }, { 38, "Production Class Code" }, { 39, "Tribal Citizenship" } } },
        { "PR1", new() { { 1, "Set ID" }, { 2, "Procedure Coding Method" }, { 3, "Procedure Code" }, { 4, "Procedure Description" }, { 5, "Procedure Date/Time" }, { 6, "Procedure Functional Type" }, { 7, "Procedure Minutes" }, { 8, "Anesthesiologist" }, { 9, "Anesthesia Code" }, { 10, "Anesthesia Minutes" }, { 11, "Surgeon" }, { 12, "Procedure Practitioner" }, { 13, "Consent Code" }, { 14, "Procedure Priority" }, { 15, "Associated Diagnosis Code" }, { 16, "Procedure Code Modifier" }, { 17, "Procedure DRG Type" }, { 18, "Tissue Type Code" }, { 19, "Procedure Identifier" }, { 20, "Procedure Action Code" } } },
        { "PRA", new() { { 1, "Primary Key Value - PRA" }, { 2, "Practitioner Group" }, { 3, "Practitioner Category" }, { 4, "Provider Billing" }, { 5, "Specialty" }, { 6, "Practitioner ID Numbers" }, { 7, "Privilege" }, { 8, "Date Entered Practice" }, { 9, "Institution" }, { 10, "Date Left Practice" }, { 11, "Government Reimbursement Billing Eligibility" } } },
        { "PRB", new() { { 1, "Action Code" }, { 2, "Action Date/Time" }, { 3, "Problem ID" }, { 4, "Problem Instance ID" }, { 5, "Episode of Care ID" }, { 6, "Problem List Priority" }, { 7, "Problem Established Date/Time" }, { 8, "Anticipated Problem Resolution Date/Time" }, { 9, "Actual Problem Resolution Date/Time" }, { 10, "Problem Management Discipline" }, { 11, "Problem Persistence" }, { 12, "Problem Confirmation Status" }, { 13, "Problem Life Cycle Status" }, { 14, "Problem Life Cycle Status Date/Time" }, { 15, "Problem Date of Onset" }, { 16, "Problem Onset Text" }, { 17, "Problem Ranking" }, { 18, "Certainty of Problem" }, { 19, "Probability of Problem" }, { 20, "Individual Awareness of Problem" }, { 21, "Problem Prognosis" }, { 22, "Individual Awareness of Prognosis" }, { 23, "Family/Significant Other Awareness of Problem/Prognosis" }, { 24, "Security/Sensitivity" }, { 25, "Problem Severity" } } },
        { "PRC", new() { { 1, "Primary Key Value - PRC" }, { 2, "Facility ID - PRC" }, { 3, "Department" }, { 4, "Valuation Code" }, { 5, "Valuation Amount" }, { 6, "Effective Start Date of Change" }, { 7, "Effective End Date of Change" }, { 8, "Until Further Notice" }, { 9, "Charge Type" }, { 10, "Cost" }, { 11, "Charge on Indicator" }, { 12, "Charge Code" }, { 13, "Payee Person ID" }, { 14, "Payee Person Classification" }, { 15, "Payee Person Address" }, { 16, "Payee Organization ID" }, { 17, "Payee Organization Classification" }, { 18, "Payee Organization Address" } } },
        { "PRD", new() { { 1, "Provider Role" }, { 2, "Provider Name" }, { 3, "Provider Address" }, { 4, "Provider Location" }, { 5, "Provider Communication Information" }, { 6, "Preferred Method of Contact" }, { 7, "Provider Identifiers" }, { 8, "Effective Start Date of Change" }, { 9, "Effective End Date of Change" }, { 10, "Provider Organization Name - PRD" }, { 11, "Provider Organization Address" }, { 12, "Provider Organization Identifiers" }, { 13, "Provider Organization Contact Information" }, { 14, "Effective Start Date of Change" }, { 15, "Effective End Date of Change" }, { 16, "Provider Demographic Reporting Effective Date/Time" }, { 17, "Provider Demographic Reporting Expiration Date/Time" } } },
        { "PRT", new() { { 1, "Participation Instance ID" }, { 2, "Action Code" }, { 3, "Action Reason" }, { 4, "Participation" }, { 5, "Participation Person" }, { 6, "Participation Person Provider Type" }, { 7, "Participation Organization Unit Type" }, { 8, "Participation Organization" }, { 9, "Participation Person by Location" }, { 10, "Participation Device" }, { 11, "Participation Location" }, { 12, "Job Title" }, { 13, "Direct Work Phone" }, { 14, "Direct Work Day" }, { 15, "Direct Work Evening" }, { 16, "Direct Fax" }, { 17, "Direct E-mail" }, { 18, "Direct Instructions" }, { 19, "Direct OK Methods" }, { 20, "Backup Person ID" }, { 21, "Organization Telecommunication Information" }, { 22, "Length of Participation" }, { 23, "Organization-Employee Relationship" }, { 24, "Inactivate Date" } } },
        { "PRX", new() { { 1, "Universal Service Identifier" }, { 2, "Possibly Repetitive Test or Observation Flag" }, { 3, "Observation Performed On Equipment Instance" }, { 4, "Extra" }, { 5, "Days Between Observations" }, { 6, "Number of Unmodified Repeats" }, { 7, "Number of Modified Repeats" }, { 8, "Intended Modification On Repeat 1" }, { 9, "Intended Modification On Repeat 2" }, { 10, "Intended Modification On Repeat 3" }, { 11, "Intended Modification On Repeat 4" }, { 12, "Intended Modification On Repeat 5" }, { 13, "Maximum Number of Repeats" }, { 14, "2nd Condition Indicator" }, { 15, "2nd Condition" }, { 16, "Universal Service Identifier, 2nd Condition" } } },
        { "PSH", new() { { 1, "Report Type" }, { 2, "Report Form Identifier" }, { 3, "Report Date" }, { 4, "Report Interval Start Date" }, { 5, "Report Interval End Date" }, { 6, "Quantity Manufactured" }, { 7, "Quantity Distributed" }, { 8, "Quantity Distributed Method" }, { 9, "Quantity Distributed Unit" }, { 10, "Quantity Distributed Comment" }, { 11, "Quantity in Use" }, { 12, "Quantity in Use Unit" }, { 13, "Quantity in Use Method" }, { 14, "Quantity in Use Comment" }, { 15, "Number of Product Experience Reports Filed by Facility" }, { 16, "Number of Product Experience Reports Filed by Distributor" }, { 17, "Quantity on Hand" }, { 18, "Quantity on Hand Unit" }, { 19, "Quantity on Hand Method" }, { 20, "Quantity on Hand Comment" } } },
        { "PTH", new() { { 1, "Action having Information Interest" }, { 2, "Pathway Annotation" } } },
        { "PV1", new() { { 1, "Set ID" }, { 2, "Patient Class" }, { 3, "Assigned Patient Location" }, { 4, "Admission Type" }, { 5, "Preadmit Number" }, { 6, "Prior Patient Location" }, { 7, "Attending Doctor" }, { 8, "Referring Doctor" }, { 9, "Consulting Doctor" }, { 10, "Hospital Service" }, { 11, "Temporary Location" }, { 12, "Preadmit Test Indicator" }, { 13, "Re-admission Indicator" }, { 14, "Admit Source" }, { 15, "Ambulatory Status" }, { 16, "VIP Indicator" }, { 17, "Admitting Doctor" }, { 18, "Patient Type" }, { 19, "Visit Number" }, { 20, "Financial Class" }, { 21, "Charge Price Indicator" }, { 22, "Courtesy Code" }, { 23, "Credit Rating" }, { 24, "Contract Code" }, { 25, "Contract Effective Date" }, { 26, "Contract Amount" }, { 27, "Contract Period" }, { 28, "Interest Code" }, { 29, "Transfer to Bad Debt Code" }, { 30, "Transfer to Bad Debt Date" }, { 31, "Bad Debt Agency Code" }, { 32, "Bad Debt Transfer Amount" }, { 33, "Bad Debt Recovery Amount" }, { 34, "Delete Account Indicator" }, { 35, "Delete Account Date" }, { 36, "Discharge Disposition" }, { 37, "Discharged to Location" }, { 38, "Diet Type" }, { 39, "Servicing Facility" }, { 40, "Bed Status" }, { 41, "Account Status" }, { 42, "Pending Location" }, { 43, "Prior Temporary Location" }, { 44, "Admit Date/Time" }, { 45, "Discharge Date/Time" }, { 46, "Current Patient Balance" }, { 47, "Total Charges" }, { 48, "Total Adjustments" }, { 49, "Total Payments" }, { 50, "Alternate Visit ID" }, { 51, "Visit Indicator" }, { 52, "Other Healthcare Provider" } } },
        { "PV2", new() { { 1, "Prior Pending Location" }, { 2, "Accommodation Code" }, { 3, "Admit Reason" }, { 4, "Transfer Reason" }, { 5, "Patient Valuables" }, { 6, "Patient Valuables Location" }, { 7, "Visit User Code" }, { 8, "Expected Admit Date/Time" }, { 9, "Expected Discharge Date/Time" }, { 10, "Estimated Length Of Inpatient Stay" }, { 11, "Actual Length Of Inpatient Stay" }, { 12, "Visit Description" }, { 13, "Referral Source Code" }, { 14, "Previous Service Date" }, { 15, "Employment Illness Related Indicator" }, { 16, "Purge Status Code" }, { 17, "Purge Status Date" }, { 18, "Special Program Code" }, { 19, "Retention Indicator" }, { 20, "Expected Number of Insurance Plans" }, { 21, "Visit Publicity Code" }, { 22, "Visit Protection Indicator" }, { 23, "Clinic Organization Name" }, { 24, "Patient Status Code" }, { 25, "Visit Priority Code" }, { 26, "Previous Treatment Date" }, { 27, "Expected Discharge Disposition" }, { 28, "Signature On File Date" }, { 29, "First Similar Illness Date" }, { 30, "Patient Charge Adjustment Code" }, { 31, "Recurring Service Code" }, { 32, "Billing Media Code" }, { 33, "Expected Surgery Date and Time" }, { 34, "Military Partnership Code" }, { 35, "Military Non-Availability Code" }, { 36, "Newborn Baby Indicator" }, { 37, "Baby Detained Indicator" }, { 38, "Mode of Arrival Code" }, { 39, "Recreational Drug Use Code" }, { 40, "Admission Level of Care Code" }, { 41, "Precaution Code" }, { 42, "Patient Condition Code" }, { 43, "Living Will Code" }, { 44, "Organ Donor Code" }, { 45, "Advance Directive Code" }, { 46, "Patient Status Effective Date" }, { 47, "Expected LOA Return Date/Time" }, { 48, "Expected Pre-admission Testing Date/Time" }, { 49, "Notify Clergy Code" } } },
        { "QAK", new() { { 1, "Query Tag" }, { 2, "Query Response Status" }, { 3, "Message Query Name" }, { 4, "Hit Count Total" }, { 5, "This Payload" }, { 6, "Hits Remaining" } } },
        { "QID", new() { { 1, "Query Tag" }, { 2, "Message Query Name" } } },
        { "QPD", new() { { 1, "Message Query Name" }, { 2, "Query Tag" }, { 3, "User Parameters (in successive fields)" } } },
        { "QRD", new() { { 1, "Query Date/Time" }, { 2, "Query Format Code" }, { 3, "Query Priority" }, { 4, "Query ID" }, { 5, "Deferred Response Type" }, { 6, "Deferred Response Date/Time" }, { 7, "Quantity Limited Request" }, { 8, "Who Subject Filter" }, { 9, "What Subject Filter" }, { 10, "What Department Data Code" }, { 11, "What Data Code Value Qual." }, { 12, "Query Results Level" } } },
        { "QRF", new() { { 1, "Where Subject Filter" }, { 2, "When Data Start Date/Time" }, { 3, "When Data End Date/Time" }, { 4, "What User Qualifier" }, { 5, "Other QRY Subject Filter" }, { 6, "Which Date/Time Qualifier" }, { 7, "Which Date/Time Status Qualifier" }, { 8, "Date/Time Selection Qualifier" }, { 9, "When Quantity/Timing Qualifier" } } },
        { "QRI", new() { { 1, "Candidate Confidence" }, { 2, "Match Reason Code" }, { 3, "Algorithm Descriptor" } } },
        { "RCP", new() { { 1, "Query Priority" }, { 2, "Quantity Limited Request" }, { 3, "Response Modality" }, { 4, "Execution and Delivery Time" }, { 5, "Modify Indicator" }, { 6, "Sort-by Field" }, { 7, "Segment group inclusion" } } },
        { "RDF", new() { { 1, "NumberOfColumnsPerRow" }, { 2, "ColumnDescriptors" } } },
        { "RDT", new() { { 1, "ColumnValue" } } },
        { "RFI", new() { { 1, "Requested Date/Time" }, { 2, "Requested Date/Time Range" }, { 3, "Clinic" }, { 4, "Request Type" } } },
        { "RGS", new() { { 1, "Set ID" }, { 2, "Segment Action Code" }, { 3, "Resource Group ID" } } },
        { "RMI", new() { { 1, "Monitor Name" }, { 2, "Chair ID" }, { 3, "Device ID" } } },
        { "RQA", new() { { 1, "Monitored Resource Identification" }, { 2, "Request Type" }, { 3, "Request Date/Time" }, { 4, "Requesting Provider" }, { 5, "Quantity/Timing" }, { 6, "Filler Order Number" }, { 7, "Last Request Date/Time" }, { 8, "Last Request Quantity/Timing" } } },
        { "RQD", new() { { 1, "Requisition Line Number" }, { 2, "Item Code - Internal" }, { 3, "Item Code - External" }, { 4, "Hospital Item Code" }, { 5, "Requisition Quantity" }, { 6, "Requisition Quantity Units" }, { 7, "Item Name" }, { 8, "Item Natural Account Code" }, { 9, "Deliver To ID" }, { 10, "Date Needed" } } },
        { "RQ1", new() { { 1, "Anticipated Price" }, { 2, "Manufacturer Identifier" }, { 3, "Manufacturer's Catalog" }, { 4, "Vendor ID" }, { 5, "Vendor Catalog" }, { 6, "Taxable" }, { 7, "Substitute Allowed" } } },
        { "RQ2", new() { { 1, "Take-home Medication" }, { 2, "Supervision Level" }, { 3, "Form Required" }, { 4, "Expiration Date" } } },
        { "RQP", new() { { 1, "Provider identifiers" }, { 2, "Patient identifiers" }, { 3, "Patient location" }, { 4, "Date/Time demographics are known to be up-to-date" } } },
        { "RQV", new() { { 1, "Original Order Placed Date/Time" }, { 2, "Original Filler Order Number" } } },
        { "RXA", new() { { 1, "Give Sub-ID Counter" }, { 2, "Administration Sub-ID Counter" }, { 3, "Date/Time Start of Administration" }, { 4, "Date/Time End of Administration" }, { 5, "Administered Code" }, { 6, "Administered Amount" }, { 7, "Administered Units" }, { 8, "Administered Dosage Form" }, { 9, "Administration Notes" }, { 10, "Administering Provider" }, { 11, "Administered-at Location" }, { 12, "Administered Per (Time Unit)" }, { 13, "Administered Strength" }, { 14, "Administered Strength Units" }, { 15, "Substance Lot Number" }, { 16, "Substance Expiration Date" }, { 17, "Substance Manufacturer Name" }, { 18, "Substance/Treatment Refusal Reason" }, { 19, "Indication" }, { 20, "Completion Status" }, { 21, "Action Code-RXA" }, { 22, "System Entry Date/Time" }, { 23, "Administered Drug Strength Volume" }, { 24, "Administered Drug Strength Volume Units" }, { 25, "Administered Barcode Identifier" }, { 26, "Pharmacy Order Type" } } },
        { "RXC", new() { { 1, "RX Component Type" }, { 2, "Component Code" }, { 3, "Component Amount" }, { 4, "Component Units" }, { 5, "Component Strength" }, { 6, "Component Strength Units" }, { 7, "Component Substance Lot Number" }, { 8, "Component Substance Expiration Date" }, { 9, "Component Substance Manufacturer Name" } } },
        { "RXD", new() { { 1, "Sub-ID Counter" }, { 2, "Administration Sub-ID Counter" }, { 3, "Day/Date/Time Dispensed" }, { 4, "Dispensed Code" }, { 5, "Dispensed Amount" }, { 6, "Dispensed Units" }, { 7, "Dosage Form Code and Text" }, { 8, "Dispense Notes" }, { 9, "Dispensing Provider" }, { 10, "Substitution Status" }, { 11, "Total Daily Dose" }, { 12, "Dispense-to Location" }, { 13, "Needs Human Review" }, { 14, "Special Dispensing Instructions" }, { 15, "Actual Strength" }, { 16, "Actual Strength Unit" }, { 17, "Substance Lot Number" }, { 18, "Substance Expiration Date" }, { 19, "Substance Manufacturer Name" }, { 20, "Indication" }, { 21, "Dispense Package Size" }, { 22, "Dispense Package Size Unit" }, { 23, "Dispense Package Method" }, { 24, "Supplementary Code" }, { 25, "Initiating Location" }, { 26, "Packaging/Assembly Location" } } },
        { "RXE", new() { { 1, "Quantity/Timing" }, { 2, "Give Code" }, { 3, "Give Amount - Minimum" }, { 4, "Give Amount - Maximum" }, { 5, "Give Units" }, { 6, "Give Dosage Form" }, { 7, "Administration Notes" }, { 8, "Substitution Status" }, { 9, "Dispense Amount" }, { 10, "Dispense Units" }, { 11, "Number of Refills" }, { 12, "Ordering Provider's DEA Number" }, { 13, "Pharmacist/Treatment Supplier's Verifier ID" }, { 14, "Prescription Number" }, { 15, "Number of Refills Remaining" }, { 16, "Number of Refills/Doses Dispensed" }, { 17, "D/T of Most Recent Refill or Dose Dispensed" }, { 18, "Total Daily Dose" }, { 19, "Needs Human Review" }, { 20, "Pharmacy/Treatment Supplier's Special Dispensing Instructions" }, { 21, "Give Per (Time Unit)" }, { 22, "Give Rate Amount" }, { 23, "Give Rate Units" }, { 24, "Give Strength" }, { 25, "Give Strength Units" }, { 26, "Give Indication" }, { 27, "Dispense Package Size" }, { 28, "Dispense Package Size Unit" }, { 29, "Dispense Package Method" }, { 30, "Supplementary Code" }, { 31, "Original Order D/T" }, { 32, "Give Drug Strength Volume" }, { 33, "Give Drug Strength Volume Units" }, { 34, "Controlled Substance Schedule" }, { 35, "Formulary Status" }, { 36, "Pharmaceutjcal Substance Alternative" }, { 37, "Pharmacy of Most Recent Fill" }, { 38, "Initial Dispense Amount" }, { 39, "Dispensing Pharmacy" }, { 40, "Dispensing Pharmacy Address" }, { 41, "Delivery to Patient Location" }, { 42, "Delivery to Address" }, { 43, "Pharmacy Order Type" }, { 44, "Pharmacy Phone Number" } } },
        { "RXG", new() { { 1, "Give Sub-ID Counter" }, { 2, "Quantity/Timing" }, { 3, "Give Code" }, { 4, "Give Amount - Minimum" }, { 5, "Give Amount - Maximum" }, { 6, "Give Units" }, { 7, "Give Dosage Form" }, { 8, "Administration Notes" }, { 9, "Substitution Status" }, { 10, "Dispense-to Location" }, { 11, "Needs Human Review" }, { 12, "Pharmacy/Treatment Supplier's Special Administration Instructions" }, { 13, "Give Per (Time Unit)" }, { 14, "Give Rate Amount" }, { 15, "Give Rate Units" }, { 16, "Give Strength" }, { 17, "Give Strength Units" }, { 18, "Give Indication" }, { 19, "Dispense Package Size" }, { 20, "Dispense Package Size Unit" }, { 21, "Dispense Package Method" }, { 22, "Supplementary Code" }, { 23, "Give Drug Strength Volume" }, { 24, "Give Drug Strength Volume Units" }, { 25, "Pharmacy Order Type" }, { 26, "Dispensing Pharmacy" }, { 27, "Dispensing Pharmacy Address" }, { 28, "Deliver-to Patient Location" }, { 29, "Deliver-to Address" } } },
        { "RXR", new() { { 1, "Route" }, { 2, "Administration Site" }, { 3, "Administration Device" }, { 4, "Administration Method" }, { 5, "Routing Instruction" }, { 6, "Administration Site Modifier" } } },
        { "SAC", new() { { 1, "External Accession Identifier" }, { 2, "Accession Identifier" }, { 3, "Container Identifier" }, { 4, "Primary (parent) Container Identifier" }, { 5, "Equipment Container Identifier" }, { 6, "Specimen Source" }, { 7, "Registration Date/Time" }, { 8, "Container Status" }, { 9, "Carrier Type" }, { 10, "Carrier Identifier" }, { 11, "Position in Carrier" }, { 12, "Tray Type - SAC" }, { 13, "Tray Identifier" }, { 14, "Position in Tray" }, { 15, "Location" }, { 16, "Container Height" }, { 17, "Container Diameter" }, { 18, "Barrier Delta" }, { 19, "Bottom Delta" }, { 20, "Container Height Units" }, { 21, "Container Diameter Units" }, { 22, "Barrier Delta Units" }, { 23, "Bottom Delta Units" }, { 24, "Container Height Overall" }, { 25, "Container Height Units Overall" }, { 26, "Equipment Container Status" }, { 27, "Specimen Child Role" } } },
        { "SCD", new() { { 1, "Artifact Type" }, { 2, "Artifact Identifier" }, { 3, "Continuation Start Point Code/Value Pair" }, { 4, "Artifact Part Label" }, { 5, "Artifact Part Offsets" } } },
        { "SCH", new() { { 1, "Placer Appointment ID" }, { 2, "Filler Appointment ID" }, { 3, "Occurrence Number" }, { 4, "Placer Group Number" }, { 5, "Schedule ID" }, { 6, "Event Reason" }, { 7, "Appointment Reason" }, { 8, "Appointment Type" }, { 9, "Appointment Duration" }, { 10, "Appointment Duration Units" }, { 11, "Appointment Timing Quantity" }, { 12, "Placer Contact Person" }, { 13, "Placer Contact Phone Number" }, { 14, "Placer Contact Address" }, { 15, "Placer Contact Location" }, { 16, "Filler Contact Person" }, { 17, "Filler Contact Phone Number" }, { 18, "Filler Contact Address" }, { 19, "Filler Contact Location" }, { 20, "Entered by Person" }, { 21, "Entered by Phone Number" }, { 22, "Entered by Location" }, { 23, "Parent Placer Appointment ID" }, { 24, "Parent Filler Appointment ID" }, { 25, "Filler Status Code" }, { 26, "Placer Order Number" }, { 27, "Filler Order Number" }, { 28, "Repetition Pattern" }, { 29, "Order Filler Authorization" } } },
        { "SCP", new() { { 1, "Accept Acknowledgment Conditions" }, { 2, "Application Acknowledgment Condition" } } },
        { "SDD", new() { { 1, "Lock Identifier" }, { 2, "Storage Unit Type" }, { 3, "Storage Unit Location" }, { 4, "Storage Special Conditions" }, { 5, "Storage Vessel Type" }, { 6, "Storage Media" }, { 7, "Storage Element Type" }, { 8, "Storage Element Identifier" }, { 9, "Storage Element Description" }, { 10, "Allocated Storage Element Capacity" }, { 11, "Storage Unit Width" }, { 12, "Storage Unit Height" }, { 13, "Storage Unit Depth" }, { 14, "Dimension Contained Units" }, { 15, "Storage Unit Weight" }, { 16, "Weight Contained Units" }, { 17, "Actual Storage Element Capacity" }, { 18, "Used Storage Element Capacity" } } },
        { "SFT", new() { { 1, "Software Vendor Organization" }, { 2, "Software Certified Version or Release Number" }, { 3, "Software Product Name" }, { 4, "Software Binary ID" }, { 5, "Software Product Information" }, { 6, "Software Install Date" } } },
        { "SHP", new() { { 1, "Set ID" }, { 2, "Product/Service ID" }, { 3, "Product/Service Notes" }, { 4, "Product/Service Scope" }, { 5, "Product Type" }, { 6, "Product/Service ID (Allowable)" }, { 7, "Product/Service Status" }, { 8, "Product/Service Classification" }, { 9, "Effective Date" }, { 10, "Version ID" }, { 11, "Future Status" }, { 12, "Filler Contact" }, { 13, "Related Products (Combinations)" }, { 14, "Related Products (Exclusions)" }, { 15, "Related Products (Substitutions)" }, { 16, "Replaced By" }, { 17, "Replaces Existing" }, { 18, "Reorder Related Information" }, { 19, "Expiration Date/Time" }, { 20, "UPIN" }, { 21, "Taxable" }, { 22, "Substance Type" } } },
        { "SID", new() { { 1, "Application Identifier" }, { 2, "Substance Identifier" }, { 3, "Substance Type Identifier" }, { 4, "Substance Quantity" }, { 5, "Refusal Reason" }, { 6, "Humidity" }, { 7, "Temperature" } } },
        { "SPM", new() { { 1, "Set ID" }, { 2, "Specimen ID" }, { 3, "Specimen Parent IDs" }, { 4, "Specimen Type" }, { 5, "Specimen Type Modifier" }, { 6, "Specimen Additives" }, { 7, "Specimen Collection Method" }, { 8, "Specimen Source Site" }, { 9, "Specimen Source Site Modifier" }, { 10, "Specimen Collection Site" }, { 11, "Specimen Role" }, { 12, "Specimen Collection Amount" }, { 13, "Grouped Specimen Count" }, { 14, "Specimen Description" }, { 15, "Specimen Handling Code" }, { 16, "Specimen Risk Code" }, { 17, "Specimen Collection Date/Time" }, { 18, "Specimen Received Date/Time" }, { 19, "Specimen Expiration Date/Time" }, { 20, "Specimen Availability" }, { 21, "Specimen Reject Reason" }, { 22, "Specimen Quality" }, { 23, "Specimen Appropriateness" }, { 24, "Specimen Condition" }, { 25, "Specimen Current Quantity" }, { 26, "Number of Specimen Containers" }, { 27, "Container Type" }, { 28, "Container Condition" }, { 29, "Specimen Child Role" } } },
        { "SPR", new() { { 1, "Query Tag" }, { 2, "Query/Response Format Code" }, { 3, "Stored Procedure Name" }, { 4, "Input Parameter List" }, { 5, "Start Date/Time" }, { 6, "End Date/Time" }, { 7, "Minimum Data Records" }, { 8, "Maximum Data Records" }, { 9, "Response Modality" }, { 10, "Execution and Delivery Time" }, { 11, "Delivery Mode" } } },
        { "STF", new() { { 1, "Primary Key Value - STF" }, { 2, "Staff ID Code" }, { 3, "Staff Name" }, { 4, "Staff Type" }, { 5, "Administrative Sex" }, { 6, "Date/Time of Birth" }, { 7, "Active/Inactive Flag" }, { 8, "Department" }, { 9, "Hospital Service" }, { 10, "Phone" }, { 11, "Office/Home Address/Birthplace" }, { 12, "Institution Activation Date" }, { 13, "Institution Inactivation Date" }, { 14, "Backup Person ID" }, { 15, "E-Mail Address" }, { 16, "Preferred Method of Contact" }, { 17, "Marital Status" }, { 18, "Job Title" }, { 19, "Job Code/Class" }, { 20, "Employment Status Code" }, { 21, "Additional Insured on Auto" }, { 22, "Insured E-mail" }, { 23, "Coverage Effective Date" }, { 24, "Coverage Expiration Date" }, { 25, "Employer's Organization" }, { 26, "License/Certification/Accreditation/Training/Survey" }, { 27, "Visit Employer" } } },
        { "STQ", new() { { 1, "Transmission Individual Identifier" }, { 2, "Transmission Group Identifier" }, { 3, "Transmission Description" }, { 4, "Transmission Priority" }, { 5, "Target Display Name" }, { 6, "Transmission Start Date/Time" }, { 7, "Transmission End Date/Time" }, { 8, "Transmission Timing Quantity" }, { 9, "Transmission Security" } } },
        { "TCC", new() { { 1, "Test Code" }, { 2, "Test Analysis Duration" }, { 3, "Test Results Turn-Around Time" }, { 4, "Mathematical Function" }, { 5, "Maximum No of Replicates" }, { 6, "Number of Replications Keyword" }, { 7, "Repeat Rule" }, { 8, "Reflex Rule" }, { 9, "Time Interval Reflex Rule" }, { 10, "Default Sample Type For Calibrator" }, { 11, "Default Sample Type For QC" }, { 12, "Default Sample Type For Validator" }, { 13, "Analyte" }, { 14, "Special Dilution" }, { 15, "Autodilution Ratio" }, { 16, "Maximum Autorepeat (Estimate and Dilution)" }, { 17, "Maximum Autoreflex (Estimate and Dilution)" }, { 18, "Maximum Autodilution" }, { 19, "Valid Calibrator Interval" }, { 20, "Valid QC Interval" }, { 21, "Valid Validator Interval" }, { 22, "Valid Antibody Screen Interval" }, { 23, "Instrument Differentiation Test" }, { 24, "Specimen Line Volume" }, { 25, "Default Sample Number for Calibrator" }, { 26, "Default Sample Number for QC" }, { 27, "Default Sample Number for Validator" }, { 28, "Default Sample Number for Antibody Screen" }, { 29, "Default Sample Uniqueness" }, { 30, "QC Error Limit Range" }, { 31, "Test Results Turn-Around Time Limit" }, { 32, "Extended Retention Limit" }, { 33, "Primary Retention Limit" }, { 34, "Retest Interval" }, { 35, "Default Test Order Status" }, { 36, "Optional/Required Result" }, { 37, "Optional/Mandatory Coded Comment" }, { 38, "Test Weightings" }, { 39, "Result Descriptor Keyword" }, { 40, "Mutually Exclusive Tests" }, { 41, "Dependent Tests" }, { 42, "Transmit To LIS Flag" }, { 43, "Default Test Management Criteria" }, { 44, "Test Code Category" }, { 45, "Test Code Type" }, { 46, "Instrument Tests" }, { 47, "Default Test Control Criteria" }, { 48, "Sendout Flag" }, { 49, "Eligible for Bidirectional Testing Flag" }, { 50, "Universal Service Identifier" } } },
        { "TCD", new() { { 1, "Universal Service Identifier" }, { 2, "Automatic Repeat Allowed" }, { 3, "Reflex Allowed" }, { 4, "Analyte Repeat Status" }, { 5, "Reflex Group" }, { 6, "Parameter Class" } } },
        { "TQ1", new() { { 1, "Set ID" }, { 2, "Quantity" }, { 3, "Repeat Pattern" }, { 4, "Explicit Time" }, { 5, "Relative Time and Units" }, { 6, "Service Duration" }, { 7, "Start Date/Time" }, { 8, "End Date/Time" }, { 9, "Priority" }, { 10, "Condition" }, { 11, "Text" }, { 12, "Conjunction" }, { 13, "Occurrence Duration" }, { 14, "Total Occurrences" } } },
        { "TQ2", new() { { 1, "Set ID" }, { 2, "Sequence/Results Flag" }, { 3, "Related Placer Number" }, { 4, "Related Filler Number" }, { 5, "Related Placer Group Number" }, { 6, "Sequence Condition Code" }, { 7, "Cyclic Entry/Exit Indicator" }, { 8, "Sequence Condition Time Interval" }, { 9, "Cyclic Group Maximum Number of Repeats" }, { 10, "Special Service Request Relationship" } } },
        { "TXA", new() { { 1, "Set ID" }, { 2, "Document Type" }, { 3, "Document Content Presentation" }, { 4, "Activity Date/Time" }, { 5, "Primary Activity Provider Code/Name" }, { 6, "Origination Date/Time" }, { 7, "Transcription Date/Time" }, { 8, "Edit Date/Time" }, { 9, "Originator Code/Name" }, { 10, "Assigned Document Authenticator" }, { 11, "Transcriptionist Code/Name" }, { 12, "Unique Document Number" }, { 13, "Parent Document Number" }, { 14, "Placer Order Number" }, { 15, "Filler Order Number" }, { 16, "Unique Document File Name" }, { 17, "Document Completion Status" }, { 18, "Document Confidentiality Status" }, { 19, "Document Availability Status" }, { 20, "Document Storage Status" }, { 21, "Document Change Reason" }, { 22, "Authentication Person, Time Stamp" }, { 23, "Distributed Copies" }, { 24, "Folder Assignment" }, { 25, "Document Title" }, { 26, "Agreed Due Date/Time" } } },
        { "UAC", new() { { 1, "User Authentication Credential Type Code" }, { 2, "User Authentication Credential" } } },
        { "UB1", new() { { 1, "Set ID" }, { 2, "Blood Deductible" }, { 3, "Blood Pints Furnished-Patient" }, { 4, "Blood Pints Replaced" }, { 5, "Blood Pints Not Replaced" }, { 6, "Co-Insurance Days" }, { 7, "Condition Code" }, { 8, "Covered Days" }, { 9, "Non Covered Days" }, { 10, "Value Amount and Code" }, { 11, "Number of Grace Days" }, { 12, "Special Program Indicator" }, { 13, "PSRO/UR Approval Indicator" }, { 14, "PSRO/UR Approved Stay-From" }, { 15, "PSRO/UR Approved Stay-To" }, { 16, "Occurrence" }, { 17, "Occurrence Span" }, { 18, "Occur Span Start Date" }, { 19, "UB92 Locator 11-State" }, { 20, "UB92 Locator 31-National" }, { 21, "Document Control Number" }, { 22, "UB92 Locator 49-National" }, { 23, "UB82 Locator 2" } } },
        { "UB2", new() { { 1, "Set ID - UB2" }, { 2, "Co-Insurance Days" }, { 3, "Condition Code" }, { 4, "Covered Days" }, { 5, "Non-Covered Days" }, { 6, "Value Amount and Code" }, { 7, "Occurrence Code and Date" }, { 8, "Occurrence Span Code/Dates" }, { 9, "UB92 Locator 2 (State)" }, { 10, "UB92 Locator 9 (National)" }, { 11, "Document Control Number" }, { 12, "UB92 Locator 27 (National)" }, { 13, "UB92 Locator 45 (National)" } } },
        { "URD", new() { { 1, "R/R Date/Time" }, { 2, "R/R Report Priority" }, { 3, "R/R Who Subject Filter" }, { 4, "R/R Who Subject Filter Identifier Type" }, { 5, "R/R Report Subject Filter" }, { 6, "R/R Report Selection Criterion" }, { 7, "R/R Result List Status" }, { 8, "R/R Selection for Attention of" }, { 9, "R/R Selection for Attention of Identifier Type" } } },
        { "URS", new() { { 1, "R/R Date/Time" }, { 2, "R/R Report Path" }, { 3, "R/R Report Format" }, { 4, "R/R Delivery to Person" }, { 5, "R/R Delivery to Person Identifier Type" }, { 6, "R/R Delivery to Address" }, { 7, "R/R Quantity" }, { 8, "R/R Who Subject Definition" }, { 9, "R/R Who Subject Definition Identifier Type" }, { 10, "R/R What Subject Definition" }, { 11, "R/R What Subject Definition Identifier Type" }, { 12, "R/R What File Subject Definition" }, { 13, "R/R Exception Handling" }, { 14, "R/R Error Code" } } },
        { "VAR", new() { { 1, "Variance ID" }, { 2, "Observation Date/Time" }, { 3, "Observation Reported Date/Time" }, { 4, "Event Identifier" }, { 5, "Type of Data Code" }, { 6, "Variance Description" }, { 7, "Variance Classification Code" }, { 8, "Originator Reference" } } },
        { "VTQ", new() { { 1, "Query Tag" }, { 2, "Query/Response Format Code" }, { 3, "VT Query Name" }, { 4, "Virtual Table Name" }, { 5, "Selection Criteria" } } },

        { "ZPV", new() { { 1, "Pulse ID" }, { 2, "Flowsheet ID" }, { 3, "Component ID" }, { 4, "Value" }, { 5, "Units" }, { 6, "Observation Date/Time" }, { 7, "Notes" } } }
    };

    #endregion Field Names

    #region Component Names

    /// <summary>
    /// Holds the built-in component names: data type code, then 1-based component index, then name.
    /// It is used when the reference data has nothing for a type, and callers upper-case the type
    /// before looking here. ID, IS, ST and TX map to empty tables. They still count as defined in
    /// HasComponentDefinition, but GetComponentsForDataType returns an empty list for them, and
    /// GetMaxComponentCount skips them and asks the reference data instead.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<int, string>> LegacyComponentNames = new()
    {
        { "AD", new() { { 1, "Street Address" }, { 2, "Other Designation" }, { 3, "City" }, { 4, "State or Province" }, { 5, "Zip or Postal Code" }, { 6, "Country" }, { 7, "Address Type" }, { 8, "Other Geographic Designation" } } },
        { "CE", new() { { 1, "Identifier" }, { 2, "Text" }, { 3, "Name of Coding System" }, { 4, "Alternate Identifier" }, { 5, "Alternate Text" }, { 6, "Name of Alternate Coding System" }, { 7, "Coding System Version ID" }, { 8, "Alternate Coding System Version ID" }, { 9, "Original Text" }, { 10, "Second Alternate Identifier" }, { 11, "Second Alternate Text" }, { 12, "Name of Second Alternate Coding System" }, { 13, "Second Alternate Coding System Version ID" }, { 14, "Coding System OID" }, { 15, "Value Set OID" }, { 16, "Value Set Version ID" }, { 17, "Alternate Coding System OID" }, { 18, "Alternate Value Set OID" }, { 19, "Alternate Value Set Version ID" }, { 20, "Second Alternate Coding System OID" }, { 21, "Second Alternate Value Set OID" }, { 22, "Second Alternate Value Set Version ID" } } },
        { "CN", new() { { 1, "ID Number" }, { 2, "Family Name" }, { 3, "Given Name" }, { 4, "Second and Further Given Names or Initials Thereof" }, { 5, "Suffix" }, { 6, "Prefix" }, { 7, "Source Table" }, { 8, "Assigning Authority" }, { 9, "Name Type Code" }, { 10, "Identifier Check Digit" }, { 11, "Check Digit Scheme" }, { 12, "Assigning Facility ID" }, { 13, "Name Representation Code" }, { 14, "Name Context" }, { 15, "Name Validity Range" }, { 16, "Name Assembly Order" }, { 17, "Effective Date" }, { 18, "Expiration Date" }, { 19, "Professional Suffix" }, { 20, "Assigning Jurisdiction" }, { 21, "Assigning Agency or Department" }, { 22, "Security Check" }, { 23, "Security Check Scheme" } } },
        { "CNN", new() { { 1, "ID Number" }, { 2, "Family Name" }, { 3, "Given Name" }, { 4, "Second and Further Given Names or Initials Thereof" }, { 5, "Suffix" }, { 6, "Prefix" }, { 7, "Namespace ID" }, { 8, "Universal ID" }, { 9, "Universal ID Type" } } },
        { "CQ", new() { { 1, "Quantity" }, { 2, "Units" }, { 3, "Alternate Quantity" }, { 4, "Alternate Units" }, { 5, "Source of Measurement" }, { 6, "Original Quantity" }, { 7, "Original Units" }, { 8, "Original Source of Measurement" } } },
        { "CWE", new() { { 1, "Identifier" }, { 2, "Text" }, { 3, "Name of Coding System" }, { 4, "Alternate Identifier" }, { 5, "Alternate Text" }, { 6, "Name of Alternate Coding System" }, { 7, "Coding System Version ID" }, { 8, "Alternate Coding System Version ID" }, { 9, "Original Text" }, { 10, "Second Alternate Identifier" }, { 11, "Second Alternate Text" }, { 12, "Name of Second Alternate Coding System" }, { 13, "Second Alternate Coding System Version ID" }, { 14, "Coding System OID" }, { 15, "Value Set OID" }, { 16, "Value Set Version ID" }, { 17, "Alternate Coding System OID" }, { 18, "Alternate Value Set OID" }, { 19, "Alternate Value Set Version ID" }, { 20, "Second Alternate Coding System OID" }, { 21, "Second Alternate Value Set OID" }, { 22, "Second Alternate Value Set Version ID" } } },
        { "CX", new() { { 1, "ID Number" }, { 2, "Check Digit" }, { 3, "Check Digit Scheme" }, { 4, "Assigning Authority" }, { 5, "Identifier Type Code" }, { 6, "Assigning Facility" }, { 7, "Effective Date" }, { 8, "Expiration Date" }, { 9, "Assigning Jurisdiction" }, { 10, "Assigning Agency or Department" }, { 11, "Security Check" }, { 12, "Security Check Scheme" } } },
        { "DDI", new() { { 1, "Delay Days" }, { 2, "Monetary Amount" }, { 3, "Number of Days" } } },
        { "DIN", new() { { 1, "Date" }, { 2, "Institution Name" } } },
        { "DLD", new() { { 1, "Discharge Location" }, { 2, "Effective Date" } } },
        { "DLN", new() { { 1, "License Number" }, { 2, "Issuing State, Province, Country" }, { 3, "Expiration Date" } } },
        { "DLT", new() { { 1, "Segment field identifier" }, { 2, "Line number" }, { 3, "Column number" } } },
        { "DR", new() { { 1, "Range Start Date/Time" }, { 2, "Range End Date/Time" } } },
        { "DT", new() { { 1, "Year" }, { 2, "Month" }, { 3, "Day" } } },
        { "DTM", new() { { 1, "Year" }, { 2, "Month" }, { 3, "Day" }, { 4, "Hour" }, { 5, "Minute" }, { 6, "Second" } } },
        { "ED", new() { { 1, "Source Application" }, { 2, "Type of Data" }, { 3, "Data Subtype" }, { 4, "Encoding" }, { 5, "Data" }, { 6, "Version ID" }, { 7, "Checksum" }, { 8, "Integrity Check Algorithm" }, { 9, "Integrity Check" } } },
        { "EI", new() { { 1, "Namespace ID" }, { 2, "Universal ID" }, { 3, "Universal ID Type" } } },
        { "FC", new() { { 1, "Financial Class Code" }, { 2, "Effective Date" } } },
        { "FN", new() { { 1, "Surname" }, { 2, "Own Surname Prefix" }, { 3, "Own Surname" }, { 4, "Surname Prefix from Partner/Spouse" }, { 5, "Surname from Partner/Spouse" } } },
        { "FT", new() { { 1, "Line 1" }, { 2, "Line 2" }, { 3, "Line 3" } } },
        { "GTS", new() { { 1, "Identifier" }, { 2, "Text" }, { 3, "Name of Coding System" }, { 4, "Alternate Identifier" }, { 5, "Alternate Text" }, { 6, "Name of Alternate Coding System" }, { 7, "Coding System Version ID" }, { 8, "Alternate Coding System Version ID" }, { 9, "Original Text" } } },
        { "HD", new() { { 1, "Namespace ID" }, { 2, "Universal ID" }, { 3, "Universal ID Type" } } },
        { "HLA", new() { { 1, "HLA Tissue Typing Determination" }, { 2, "HLA Typing Test Method Keyword" } } },
        { "HXIT", new() { { 1, "Type of Data" }, { 2, "Record-level Flags" }, { 3, "Field-level Flags" }, { 4, "Result Instance Identifier" } } },
        { "ID", new() {} },
        { "IS", new() {} },
        {
        "JCC", new()
        {
            { 1, "Personnel Type" },
            { 2, "Job Class" },
            { 3, "Job Code" },
            { 4, "Job Description Text" }
        }
    },
    {
        "LA1", new()
        {
            { 1, "Point of Care" },
            { 2, "Room" },
            { 3, "Bed" },
            { 4, "Facility" },
            { 5, "Location Status" },
            { 6, "Patient Location Type" },
            { 7, "Building" },
            { 8, "Floor" },
            { 9, "Address" }
        }
    },
    {
        "LA2", new()
        {
            { 1, "Point of Care" },
            { 2, "Room" },
            { 3, "Bed" },
            { 4, "Facility" },
            { 5, "Location Status" },
            { 6, "Patient Location Type" },
            { 7, "Building" },
            { 8, "Floor" },
            { 9, "Address" }
        }
    },
    {
        "MA", new()
        {
            { 1, "Sub-ID" },
            { 2, "Value" },
            { 3, "Units" },
            { 4, "Reference Range" },
            { 5, "Probability" },
            { 6, "Flags" },
            { 7, "Time Stamp" }
        }
    },
    {
        "MO", new()
        {
            { 1, "Quantity" },
            { 2, "Denomination (ISO 4217 Code)" }
        }
    },
    {
        "MSG", new()
        {
            { 1, "Message Code" },
            { 2, "Trigger Event" },
            { 3, "Message Structure" }
        }
    },
    {
        "NA", new()
        {
            { 1, "Sub-ID" },
            { 2, "Value" },
            { 3, "Low Value" },
            { 4, "High Value" },
            { 5, "Units" }
        }
    },
    {
        "NDL", new()
        {
            { 1, "Name" },
            { 2, "Start Datetime" },
            { 3, "End Datetime" },
            { 4, "Point of Care" },
            { 5, "Room" },
            { 6, "Bed" },
            { 7, "Facility" },
            { 8, "Location Status" },
            { 9, "Patient Location Type" },
            { 10, "Building" },
            { 11, "Floor" }
        }
    },
    {
        "NM", new()
        {
            { 1, "Numeric" }
        }
    },
    {
        "OCD", new()
        {
            { 1, "Occurrence code" },
            { 2, "Occurrence Date" }
        }
    },
    {
        "OSD", new()
        {
            { 1, "Sequence/Results Flag" },
            { 2, "Placer Order Number: Entity Identifier" },
            { 3, "Placer Order Number: Namespace ID" },
            { 4, "Filler Order Number: Entity Identifier" },
            { 5, "Filler Order Number: Namespace ID" },
            { 6, "Sequence Condition Value" },
            { 7, "Maximum Number Of Repeats" },
            { 8, "Placer Order Number: Universal ID" },
            { 9, "Placer Order Number: Universal ID Type" },
            { 10, "Filler Order Number: Universal ID" },
            { 11, "Filler Order Number: Universal ID Type" }
        }
    },
    {
        "OSP", new()
        {
            { 1, "Occurrence Span Code" },
            { 2, "Occurrence Span Start Date" },
            { 3, "Occurrence Span Stop Date" }
        }
    },
    {
        "PL", new()
        {
            { 1, "Point of Care" },
            { 2, "Room" },
            { 3, "Bed" },
            { 4, "Facility" },
            { 5, "Location Status" },
            { 6, "Patient Location Type" },
            { 7, "Building" },
            { 8, "Floor" },
            { 9, "Location Description" },
            { 10, "Comprehensive Location Identifier" },
            { 11, "Assigning Authority for Location" }
        }
    },
    {
        "PLN", new()
        {
            { 1, "ID Number" },
            { 2, "State/Other Licensing Jurisdiction" },
            { 3, "Expiration Date" },
            { 4, "Effective Date" }
        }
    },
    {
        "PN", new()
        {
            { 1, "Family Name" },
            { 2, "Given Name" },
            { 3, "2nd and Further Given Names or Initials" },
            { 4, "Suffix" },
            { 5, "Prefix" },
            { 6, "Degree" },
            { 7, "Name Type Code" },
            { 8, "Name Representation Code" },
            { 9, "Name Context" },
            { 10, "Name Validity Range" },
            { 11, "Name Assembly Order" },
            { 12, "Effective Date" },
            { 13, "Expiration Date" },
            { 14, "Professional Suffix" }
        }
    },
    {
        "PPN", new()
        {
            { 1, "ID Number" },
            { 2, "Family Name" },
            { 3, "Given Name" },
            { 4, "2nd and Further Names or Initials" },
            { 5, "Suffix" },
            { 6, "Prefix" },
            { 7, "Degree" },
            { 8, "Source Table" },
            { 9, "Assigning Authority" },
            { 10, "Name Type Code" },
            { 11, "Identifier Check Digit" },
            { 12, "Check Digit Scheme" },
            { 13, "Identifier Type Code" },
            { 14, "Assigning Facility" },
            { 15, "Date/Time Action Performed" },
            { 16, "Name Representation Code" },
            { 17, "Name Context" },
            { 18, "Name Validity Range" },
            { 19, "Name Assembly Order" },
            { 20, "Effective Date" },
            { 21, "Expiration Date" },
            { 22, "Professional Suffix" },
            { 23, "Assigning Jurisdiction" },
            { 24, "Assigning Agency or Department" }
        }
    },
    {
        "PRL", new()
        {
            { 1, "Parent Observation Identifier" },
            { 2, "Parent Observation Sub-ID" },
            { 3, "Parent Observation Value Descriptor" }
        }
    },
    {
        "PT", new()
        {
            { 1, "Processing ID" },
            { 2, "Processing Mode" }
        }
    },
    {
        "QIP", new()
        {
            { 1, "Segment field name" },
            { 2, "Values" }
        }
    },
    {
        "QSC", new()
        {
            { 1, "Segment field name" },
            { 2, "Relational operator" },
            { 3, "Value" },
            { 4, "Relational conjunction" }
        }
    },
    {
        "RCD", new()
        {
            { 1, "Segment field name" },
            { 2, "HL7 data type" },
            { 3, "Maximum column width" }
        }
    },
    {
        "RI", new()
        {
            { 1, "Repeat Pattern" },
            { 2, "Explicit Time Interval" }
        }
    },
    {
        "RMC", new()
        {
            { 1, "Room Type" },
            { 2, "Amount Type" },
            { 3, "Coverage Amount" },
            { 4, "Money or Percentage Indicator" },
            { 5, "Money or Percentage Quantity" },
            { 6, "Money or Percentage" }
        }
    },
    {
        "RP", new()
        {
            { 1, "Pointer" },
            { 2, "Application ID" },
            { 3, "Type of Data" },
            { 4, "Subtype" }
        }
    },
    {
        "SAD", new()
        {
            { 1, "Street or Mailing Address" },
            { 2, "Street Name" },
            { 3, "Dwelling Number" }
        }
    },
    {
        "SCV", new()
        {
            { 1, "Parameter Class" },
            { 2, "Parameter Value" }
        }
    },
    {
        "SI", new()
        {
            { 1, "Sequence ID" }
        }
    },
    {
        "SN", new()
        {
            { 1, "Comparator" },
            { 2, "Num1" },
            { 3, "Separator/Suffix" },
            { 4, "Num2" }
        }
    },
    {
        "SPD", new()
        {
            { 1, "Specimen Source Code" },
            { 2, "Additive/Preservative" },
            { 3, "Specimen Collection Method Code" }
        }
    },
    {
        "SPS", new()
        {
            { 1, "Specimen Source Name or Code" },
            { 2, "Additives" },
            { 3, "Specimen Collection Method" },
            { 4, "Body Site" },
            { 5, "Site Modifier" },
            { 6, "Collection Method Modifier Code" },
            { 7, "Specimen Role" }
        }
    },
    {
        "ST", new() {}
    },
    {
        "TM", new()
        {
            { 1, "Time" }
        }
    },
    {
        "TN", new()
        {
            { 1, "Telephone Number" },
            { 2, "Email Address" }
        }
    },
    {
        "TQ", new()
        {
            { 1, "Quantity" },
            { 2, "Interval" },
            { 3, "Duration" },
            { 4, "Start Date/Time" },
            { 5, "End Date/Time" },
            { 6, "Priority" },
            { 7, "Condition" },
            { 8, "Conjunction" },
            { 9, "Order Sequencing" },
            { 10, "Occurrence Duration" },
            { 11, "Total Occurrences" }
        }
    },
    {
        "TS", new()
        {
            { 1, "Time" }
        }
    },
    {
        "TX", new() {}
    },
    {
        "UVC", new()
        {
            { 1, "Segment field name" },
            { 2, "Value Type" },
            { 3, "Value" }
        }
    },
    {
        "VID", new()
        {
            { 1, "Version ID" },
            { 2, "Internationalization Code" },
            { 3, "International Version ID" }
        }
    },
    {
        "WVI", new()
        {
            { 1, "Channel Number" },
            { 2, "Channel Name" }
        }
    },
    {
        "WVS", new()
        {
            { 1, "Source 1 - Sensitivity" },
            { 2, "Source 1 - Units" },
            { 3, "Source 1 - Calibration" },
            { 4, "Source 1 - Sample Rate" },
            { 5, "Source 2 - Sensitivity" },
            { 6, "Source 2 - Units" },
            { 7, "Source 2 - Calibration" },
            { 8, "Source 2 - Sample Rate" }
        }
    },
    {
        "XAD", new()
        {
            { 1, "Street Address" },
            { 2, "Other Designation" },
            { 3, "City" },
            { 4, "State or Province" },
            { 5, "Zip or Postal Code" },
            { 6, "Country" },
            { 7, "Address Type" },
            { 8, "Other Geographic Designation" },
            { 9, "County/Parish Code" },
            { 10, "Census Tract" },
            { 11, "Address Representation Code" },
            { 12, "Address Validity Range" },
            { 13, "Effective Date" },
            { 14, "Expiration Date" },
            { 15, "Expiration Reason" },
            { 16, "Temporary Indicator" },
            { 17, "Bad Address Indicator" },
            { 18, "Address Usage" },
            { 19, "Addressee" },
            { 20, "Comment" },
            { 21, "Preference Order" },
            { 22, "Protection Code" },
            { 23, "Address Identifier" }
        }
    },
    {
        "XCN", new()
        {
            { 1, "ID Number" },
            { 2, "Family Name" },
            { 3, "Given Name" },
            { 4, "2nd and Further Given Names or Initials" },
            { 5, "Suffix" },
            { 6, "Prefix" },
            { 7, "Degree" },
            { 8, "Source Table" },
            { 9, "Assigning Authority" },
            { 10, "Name Type Code" },
            { 11, "Identifier Check Digit" },
            { 12, "Check Digit Scheme" },
            { 13, "Identifier Type Code" },
            { 14, "Assigning Facility" },
            { 15, "Name Representation Code" },
            { 16, "Name Context" },
            { 17, "Name Validity Range" },
            { 18, "Name Assembly Order" },
            { 19, "Effective Date" },
            { 20, "Expiration Date" },
            { 21, "Professional Suffix" },
            { 22, "Assigning Jurisdiction" },
            { 23, "Assigning Agency or Department" }
        }
    },
    {
        "XON", new()
        {
            { 1, "Organization Name" },
            { 2, "Organization Name Type Code" },
            { 3, "ID Number" },
            { 4, "Check Digit" },
            { 5, "Check Digit Scheme" },
            { 6, "Assigning Authority" },
            { 7, "Identifier Type Code" },
            { 8, "Assigning Facility" },
            { 9, "Name Representation Code" },
            { 10, "Organization Identifier" }
        }
    },
    {
        "XPN", new()
        {
            { 1, "Family Name" },
            { 2, "Own Surname Prefix" },
            { 3, "Own Surname" },
            { 4, "Surname Prefix from Partner/Spouse" },
            { 5, "Surname from Partner/Spouse" },
            { 6, "Given Name" },
            { 7, "2nd and Further Given Names or Initials Thereof" },
            { 8, "Suffix" },
            { 9, "Prefix" },
            { 10, "Professional Suffix" },
            { 11, "Name Type Code" },
            { 12, "Name Representation Code" },
            { 13, "Name Context" },
            { 14, "Name Assembly Order" },
            { 15, "Name Validity Range" },
            { 16, "Effective Date" },
            { 17, "Expiration Date" },
            { 18, "Degree" }
        }
    },
    {
        "XTN", new()
        {
            { 1, "Telephone Number" },
            { 2, "Telecommunication Equipment Type" },
            { 3, "Email Address" },
            { 4, "Country Code" },
            { 5, "Area/City Code" },
            { 6, "Local Number" },
            { 7, "Extension" },
            { 8, "Any Text" },
            { 9, "Extension Prefix" },
            { 10, "Unformatted Telephone Number" },
            { 11, "Telecommunication Use Code" },
            { 12, "Expiration Date" }
        }
    }
    };

    #endregion Component Names

    #region Version Cache

    /// <summary>
    /// Caches NHapi field names per (upper-cased segment, version). When NHapi has nothing, the
    /// null result is stored too, so a miss is remembered and reflection is not run again for that
    /// key. The version string is used exactly as given, so two spellings of one version make two
    /// separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<
        (string segment, string version),
        Dictionary<int, string>?
    > FieldNameCache = new();

    /// <summary>
    /// Caches reference component names per (upper-cased data type, version);
    /// ReadComponentsFromReference fills it. A null entry records "no names" and stops repeated
    /// reference reads. Every caller receives the same stored map instance, so callers only read
    /// from it and never add to or change it.
    /// </summary>
    private static readonly ConcurrentDictionary<
        (string dataType, string version),
        Dictionary<int, string>?
    > ComponentNameCache = new();

    /// <summary>
    /// Caches sub-component names per (outer data type, component index, version): the component
    /// names of whichever data type sits at that component. The tuple element named fieldIndex
    /// holds the component index. Null results are cached here just as in the other two caches.
    /// </summary>
    private static readonly ConcurrentDictionary<
        (string dataType, int fieldIndex, string version),
        Dictionary<int, string>?
    > SubComponentNameCache = new();

    /// <summary>
    /// Maps each version to its loaded NHapi model assembly, or to null when loading failed. It is
    /// written only inside InitializeNHapiAssemblies while NHapiLock is held. GetFieldsFromNHapi
    /// reads it without a lock; TryGetFieldWithVersion runs the initializer before reaching that
    /// reader, so the map is already filled when read.
    /// </summary>
    private static readonly Dictionary<string, System.Reflection.Assembly?> NHapiAssemblies = new();

    /// <summary>
    /// Lists the versions GetSupportedVersions returns. The same twelve strings key the
    /// assembly-name map in InitializeNHapiAssemblies, so a version string outside this list never
    /// finds an NHapi assembly and always falls back to the built-in tables for field names.
    /// </summary>
    private static readonly string[] SupportedVersions = { "2.3", "2.3.1", "2.4", "2.5", "2.5.1", "2.6", "2.7", "2.7.1", "2.8", "2.8.1", "2.8.2", "2.9" };

    /// <summary>
    /// Becomes true only after every assembly load attempt has been recorded. It is checked both
    /// before and after taking NHapiLock, so once loading is done later calls return without
    /// locking.
    /// </summary>
    private static bool nhapiAssembliesLoaded;

    /// <summary>
    /// Guards the one-time assembly load, so concurrent first callers (the background warm-up and a
    /// lookup from the viewer) cannot both load assemblies or write the plain Dictionary at the
    /// same time.
    /// </summary>
    private static readonly object NHapiLock = new();

    /// <summary>
    /// Caches formatted type labels keyed by the raw type string with ordinal comparison. "cx" and
    /// "CX" are therefore separate entries, even though GetDataTypeDescription upper-cases both and
    /// finds the same description for each.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> FormattedTypeCache = new(System.StringComparer.Ordinal);

    #endregion Version Cache

    #region Public API - Segments and Data Types

    /// <summary>
    /// Returns a human readable name for a segment code.
    /// </summary>
    public static string GetSegmentName(string segment)
    {
        // Null or empty input gives an empty string rather than throwing, so callers can pass
        // whatever segment text they parsed.
        if (string.IsNullOrEmpty(segment))
        {
            return string.Empty;
        }

        // Invariant upper-casing makes the lookup case-insensitive whatever the user's culture is;
        // culture-specific casing rules could otherwise turn letters like "i" into characters the
        // table keys don't contain.
        string segUpper = segment.ToUpperInvariant();
        if (SegmentNames.TryGetValue(segUpper, out string? name))
        {
            return name;
        }

        // Z segments are custom
        if (segUpper.StartsWith("Z"))
        {
            // Any unlisted code starting with Z gets a generic label. ZPV is listed in the table
            // above, so it keeps its own title and never reaches this line.
            return "Custom Segment";
        }

        // Unknown non-Z codes yield an empty string rather than null or the code itself, which
        // callers can treat as "no title to show".
        return string.Empty;
    }

    /// <summary>
    /// Returns a human readable description for a data type code.
    /// </summary>
    public static string GetDataTypeDescription(string dataType)
    {
        // Null or empty input returns an empty string; nothing is looked up.
        if (string.IsNullOrEmpty(dataType))
        {
            return string.Empty;
        }

        // The code is upper-cased with the invariant culture so lower-case codes still match the
        // upper-case keys.
        string dtUpper = dataType.ToUpperInvariant();
        if (DataTypeDescriptions.TryGetValue(dtUpper, out string? desc))
        {
            return desc;
        }

        // Unknown codes give an empty string, and FormatCachedDataType relies on that to fall back
        // to showing the bare type code.
        return string.Empty;
    }

    /// <summary>
    /// Returns the field's data type together with its description.
    /// </summary>
    public static string? GetFormattedDataType(string fieldId, string? version = null)
        => FormatCachedDataType(GetDataTypeForField(fieldId, version));

    /// <summary>
    /// Builds the display label for a type code, computing it once per distinct string. Null or
    /// empty input returns null, so callers can leave the label out. A code without a description
    /// comes back unchanged: an unlisted "ZZ" formats as "ZZ".
    /// </summary>
    internal static string? FormatCachedDataType(string? type)
    {
        if (string.IsNullOrEmpty(type))
        {
            return null;
        }

        // Under contention, GetOrAdd may run the static factory more than once for the same key.
        // The label depends only on the type string, so whichever copy is stored is equivalent,
        // and the static lambda captures nothing.
        return FormattedTypeCache.GetOrAdd(
            type,
            static t =>
            {
                // The description lookup upper-cases internally, while the label keeps the
                // caller's casing of the code.
                string desc = GetDataTypeDescription(t);
                return string.IsNullOrEmpty(desc) ? t : t + " - " + desc;
            });
    }

    /// <summary>
    /// Loads the NHapi model assemblies and warms the HL7 reference data on a background thread,
    /// so the first lookup doesn't pay the cold-start cost.
    /// </summary>
    public static void InitializeNHapiAsync() => Task.Run(() => { InitializeNHapiAssemblies(); Hl7Reference.LookupComponents("CX", "2.9"); });

    /// <summary>
    /// Loads each NHapi model assembly once per process using double-checked locking. A load that
    /// throws for any reason records null for that version instead of failing. A missing model
    /// package therefore only turns off NHapi field names for that one version, and the built-in
    /// tables still answer.
    /// </summary>
    private static void InitializeNHapiAssemblies()
    {
        // Once the first complete load has happened, callers return here without taking the lock.
        if (nhapiAssembliesLoaded)
        {
            return;
        }

        lock (NHapiLock)
        {
            // Checked again inside the lock, because another thread may have finished loading
            // while this one was waiting.
            if (nhapiAssembliesLoaded)
            {
                return;
            }

            // Map version -> assembly name
            Dictionary<string, string> assemblyNames = new Dictionary<string, string>
            {
                { "2.3", "NHapi.Model.V23" },
                { "2.3.1", "NHapi.Model.V231" },
                { "2.4", "NHapi.Model.V24" },
                { "2.5", "NHapi.Model.V25" },
                { "2.5.1", "NHapi.Model.V251" },
                { "2.6", "NHapi.Model.V26" },
                { "2.7", "NHapi.Model.V27" },
                { "2.7.1", "NHapi.Model.V271" },
                { "2.8", "NHapi.Model.V28" },
                { "2.8.1", "NHapi.Model.V281" },
                { "2.8.2", "NHapi.Model.V282" },
                { "2.9", "NHapi.Model.V29" }
            };

            // Each version is tried on its own, so one failed load never stops the versions after
            // it.
            foreach (KeyValuePair<string, string> kvp in assemblyNames)
            {
                try
                {
                    // Assembly.Load by simple name resolves through the application's normal
                    // assembly probing, so only model packages deployed with the app can load
                    // here.
                    NHapiAssemblies[kvp.Key] = System.Reflection.Assembly.Load(kvp.Value);
                }
                catch
                {
                    // The null entry marks the version as tried. GetFieldsFromNHapi treats a null
                    // assembly the same as a missing key and returns no names.
                    NHapiAssemblies[kvp.Key] = null;
                }
            }

            // Set last, after every version has an entry, so the early-return checks only skip the
            // work once the map holds all twelve versions.
            nhapiAssembliesLoaded = true;
        }
    }

    #endregion Public API - Segments and Data Types

    #region Public API - Fields

    /// <summary>
    /// Returns a human readable name for a field.
    /// Prefers NHapi's version specific names when available and falls back to the hardcoded map.
    /// </summary>
    public static string GetFieldName(string segment, int fieldIndex, string version = null)
    {
        // Z segments - hardcoded only
        if (segment.StartsWith("Z", StringComparison.OrdinalIgnoreCase))
        {
            // Z segments use only the built-in table, matched against the segment exactly as
            // passed. The segment must not be null, because StartsWith is called on it directly.
            if (LegacyFieldNames.TryGetValue(segment, out var zFields) && zFields.TryGetValue(fieldIndex, out var zName))
                return zName;

            // Unnamed Z fields get a "SEGMENT-index" label; for example ZPV field 9, which has no
            // table entry, becomes "ZPV-9".
            return $"{segment}-{fieldIndex}";
        }

        // Version-specific NHapi lookup; null means "fall through".
        var nhapi = TryGetFieldWithVersion(segment, version ?? "2.9");
        // The version defaults to "2.9" when omitted. An NHapi hit wins over the built-in table
        // even when both name the field, so the name shown follows the requested version's model
        // whenever that assembly supplies one.
        if (nhapi != null && nhapi.TryGetValue(fieldIndex, out var nhapiName))
            return nhapiName;

        // Legacy hardcoded fallback for segments NHapi doesn't name.
        if (LegacyFieldNames.TryGetValue(segment, out var fields) && fields.TryGetValue(fieldIndex, out var fieldName))
            return fieldName;

        // When neither source names the field, the label is built from the inputs; for example
        // "PID" with index 99 gives "PID-99".
        return $"{segment}-{fieldIndex}";
    }

    /// <summary>
    /// Returns a human readable name for a component.
    /// </summary>
    public static string GetComponentName(string dataType, int componentIndex, string version = null)
    {
        // A null data type becomes an empty string, so it takes the generic label below instead of
        // throwing.
        string dtUpper = dataType?.ToUpperInvariant() ?? "";

        if (string.IsNullOrEmpty(dtUpper))
        {
            // For example, a null type with index 3 gives "Component.3".
            return $"Component.{componentIndex}";
        }

        // Check version specific names first (preferred)
        Dictionary<int, string>? versioned = TryGetComponentWithVersion(dtUpper, version ?? "2.9");
        // Reference names for the requested version take priority over the built-in table. The map
        // comes from the shared cache, so it is only read here.
        if (versioned != null && versioned.TryGetValue(componentIndex, out string? versionedName))
        {
            return versionedName;
        }

        // Fall back to legacy hardcoded names
        if (LegacyComponentNames.TryGetValue(dtUpper, out Dictionary<int, string>? components) &&
            components.TryGetValue(componentIndex, out string? name))
        {
            return name;
        }

        // An unknown type or index gets a generic label; for example "XPN" index 40, missing from
        // both sources, gives "Component.40".
        return $"Component.{componentIndex}";
    }

    /// <summary>
    /// Returns a human readable name for a sub-component. Sub-component data types vary by where they sit,
    /// so the name comes from that component's actual sub-data-type via the reference data.
    /// </summary>
    public static string GetSubComponentName(string dataType, int componentIndex, int subComponentIndex, string version = null)
    {
        // A null data type becomes an empty string, which leads to the generic label below.
        string dtUpper = dataType?.ToUpperInvariant() ?? "";

        if (string.IsNullOrEmpty(dtUpper))
        {
            return $"SubComponent.{subComponentIndex}";
        }

        // The same effective version is used for both lookups below, so the own-type names and the
        // SAD names come from the same version's reference data.
        string effective = version ?? "2.9";

        // The names of the data type that sits at this component.
        if (TryGetSubComponentOverride(dtUpper, componentIndex, effective) is { } own && own.TryGetValue(subComponentIndex, out var ownName))
            return ownName;

        // Otherwise reuse the version-correct SAD component names.
        if (TryGetComponentWithVersion("SAD", effective) is { } st && st.TryGetValue(subComponentIndex, out var stName))
            return stName;

        // For example, "XCN" with component 9 and sub-component 2 first tries the names of
        // whatever type the reference data lists at XCN component 9. If that gives nothing for
        // index 2, the SAD component 2 name is used. Only when both miss does "SubComponent.2"
        // appear.
        return $"SubComponent.{subComponentIndex}";
    }

    /// <summary>
    /// Returns true when a field has any defined name (NHapi or hardcoded).
    /// </summary>
    public static bool HasFieldDefinition(string segment, string version = null)
    {
        // Z segments count as defined only when the built-in table has them, matched
        // case-sensitively as passed. The segment must not be null.
        if (segment.StartsWith("Z", StringComparison.OrdinalIgnoreCase))
        {
            return LegacyFieldNames.ContainsKey(segment);
        }

        var nhapi = TryGetFieldWithVersion(segment, version ?? "2.9");
        // The NHapi reader stores null rather than an empty map, and the Count check adds that no
        // empty result can ever report a definition.
        if (nhapi != null && nhapi.Count > 0)
        {
            return true;
        }

        // Fall back to legacy names
        return LegacyFieldNames.ContainsKey(segment);
    }

    /// <summary>
    /// Returns true when a data type has any defined component name.
    /// </summary>
    public static bool HasComponentDefinition(string dataType, string version = null)
    {
        // A null type becomes an empty string and returns false below.
        string dtUpper = dataType?.ToUpperInvariant() ?? "";

        if (string.IsNullOrEmpty(dtUpper))
        {
            return false;
        }

        // The version defaults to "2.9". A non-empty reference map answers true without consulting
        // the built-in table.
        Dictionary<int, string>? versioned = TryGetComponentWithVersion(dtUpper, version ?? "2.9");
        if (versioned != null && versioned.Count > 0)
        {
            return true;
        }

        // Any built-in entry counts, including empty ones such as "ST". So
        // HasComponentDefinition("ST") can be true while GetComponentsForDataType("ST") returns an
        // empty list.
        return LegacyComponentNames.ContainsKey(dtUpper);
    }

    /// <summary>
    /// Returns the maximum component count for a data type.
    /// </summary>
    public static int? GetMaxComponentCount(string dataType, string version = null)
    {
        // A null type becomes an empty string, and the result below is null.
        string dtUpper = dataType?.ToUpperInvariant() ?? "";

        if (string.IsNullOrEmpty(dtUpper))
        {
            return null;
        }

        // Unlike the name lookups, this checks the built-in table first, so its count is used even
        // when the requested version's reference data lists more components. Empty built-in
        // entries (ID, IS, ST, TX) fail the Count test and fall through to the reference data.
        if (LegacyComponentNames.TryGetValue(dtUpper, out Dictionary<int, string>? legacy) && legacy.Count > 0)
        {
            // This is the highest index, not the number of entries: a map with keys 1, 2 and 5
            // yields 5. For "CE" in the built-in table the result is 22.
            return legacy.Keys.Max();
        }

        // The version defaults to "2.9"; the reference map's highest key is used in the same way.
        Dictionary<int, string>? versioned = TryGetComponentWithVersion(dtUpper, version ?? "2.9");
        if (versioned != null && versioned.Count > 0)
        {
            return versioned.Keys.Max();
        }

        // Null means no source knows the type; zero is never returned.
        return null;
    }

    /// <summary>
    /// Returns all known fields for a segment as an ordered list of (index, name) tuples.
    /// Same precedence as GetFieldName: version-aware NHapi first, then legacy hardcoded.
    /// </summary>
    public static List<(int Index, string Name)> GetFieldsForSegment(string segment, string version = null)
    {
        // Always returns a list, never null, so callers can enumerate without checks.
        List<(int, string)> result = new List<(int, string)>();

        // Z segments list only built-in fields, sorted by index. An unknown Z segment gives an
        // empty list, and the segment must not be null.
        if (segment.StartsWith("Z", StringComparison.OrdinalIgnoreCase))
        {
            if (LegacyFieldNames.TryGetValue(segment, out var zFields))
            {
                foreach (var kvp in zFields.OrderBy(kvp => kvp.Key))
                    result.Add((kvp.Key, kvp.Value));
            }
            return result;
        }

        // Version-specific NHapi fields
        var nhapi = TryGetFieldWithVersion(segment, version ?? "2.9");
        // NHapi names, when present, replace the built-in list entirely instead of merging with
        // it. A field named only in the built-in table is then left out, even though GetFieldName
        // would still label it from that table.
        if (nhapi != null && nhapi.Count > 0)
        {
            foreach (var kvp in nhapi.OrderBy(kvp => kvp.Key))
                result.Add((kvp.Key, kvp.Value));
            // Sorted by field index so that callers get the fields in message order.
            return result;
        }

        // Fall back to legacy
        if (LegacyFieldNames.TryGetValue(segment, out var fields))
        {
            // Reached only when NHapi gives nothing; the built-in names are copied in index order.
            // The lookup uses the segment exactly as passed.
            foreach (var kvp in fields.OrderBy(kvp => kvp.Key))
                result.Add((kvp.Key, kvp.Value));
        }

        // An unknown segment gives an empty list.
        return result;
    }

    /// <summary>
    /// Returns all known segment codes (legacy hardcoded list).
    /// </summary>
    public static IEnumerable<string> GetKnownSegments()
    {
        // Returns only the built-in field table's segment codes, sorted with the default string
        // comparer. Segments named only by NHapi, or listed only in SegmentNames, are not
        // included.
        return LegacyFieldNames.Keys.OrderBy(s => s);
    }

    /// <summary>
    /// Returns all supported HL7 versions.
    /// </summary>
    public static IEnumerable<string> GetSupportedVersions()
    {
        // Returns the same array instance on every call.
        return SupportedVersions;
    }

    #endregion Public API - Fields

    #region Data type resolution

    /// <summary>
    /// Resolves the HL7 data type of a field, asking the parser first and then the
    /// version-aware data type table.
    /// </summary>
    public static string? GetDataTypeForField(string fieldKey, string? version = null)
    {
        // Hl7Parser's answer takes precedence. The version only affects the fallback, so a parser
        // hit is returned whatever version was requested.
        string? v2 = Hl7Parser.GetDataTypeForField(fieldKey);
        if (!string.IsNullOrEmpty(v2))
        {
            return v2;
        }
        // Reached only when the parser returns null or empty; the version-aware table then decides
        // and may itself return null.
        return Hl7FieldDataTypes.Get(fieldKey, version);
    }

    #endregion Data type resolution

    #region Version-aware name lookup

    /// <summary>
    /// The expected component names for the data type of <paramref name="segment"/>.<paramref name="index"/>,
    /// position-aligned to the message: slot <c>n-1</c> holds component n, "" when it has no name.
    /// Returns null when no components are known for the field.
    /// </summary>
    internal static IReadOnlyList<string>? ResolveComponentNames(string segment, int index, string declaredVersion)
    {
        // The segment must be non-empty and the index 1-based; anything else returns null before
        // any lookup.
        if (string.IsNullOrEmpty(segment) || index < 1) return null;
        // Hl7Reference normalizes the declared version before any table is read, so everything
        // below, including the caches, uses the resolved version.
        string version = Hl7Reference.ResolveVersion(declaredVersion);

        // The value from LookupComponentName is used as the field's data type. When it is null,
        // the parser or data-type table decides, looked up with the "SEG-n" key and no version.
        string? refType = Hl7Reference.LookupComponentName(segment, index, version);
        string? dataType = refType ?? GetDataTypeForField($"{segment}-{index}");
        if (string.IsNullOrEmpty(dataType)) return null;

        // Component names come from the reference data for the resolved version or, failing that,
        // from the built-in table.
        var comps = GetComponentsForDataType(dataType, version);
        // Without components, a reference type whose table source is 'P' yields a single unnamed slot.
        if (comps.Count == 0)
        {
            if (refType != null)
            {
                if (Hl7Reference.LookupTableSource(refType, version) == 'P') return new[] { "" };
            }
            // A type that came from the parser or data-type table, or a reference type whose
            // source check fails, gives no slots at all.
            return null;
        }
        // The array length is the highest component index, so gaps remain: components 1, 2 and 4
        // give four slots, with the third left empty.
        int max = comps.Max(t => t.Index);
        // Guards against component lists whose keys are all zero or negative, which would give a
        // zero or negative array length.
        if (max < 1) return null;

        var names = new string[max];
        // Filling every slot with "" first keeps all positions non-null, as the contract requires
        // for unnamed components.
        Array.Fill(names, "");
        foreach (var (position, txt) in comps)
        {
            if (position >= 1 && position <= max)
            {
                // ResolveComponentLabel may swap in the 2.9 name for the same position; when it
                // returns null, the name from the component list is kept. The bounds check skips
                // any index below 1.
                names[position - 1] = ResolveComponentLabel(dataType, position, version) ?? txt;
            }
        }
        return names;
    }

    /// <summary>
    /// The data type of <paramref name="segment"/>.<paramref name="fieldIndex"/> from the version-aware
    /// table (falling back to the reference type), paired with the reference type. Without a reference
    /// entry both values are the field's resolved data type.
    /// </summary>
    internal static (string? Type, string Name) ResolveTypePair(string segment, int fieldIndex, string version)
    {
        // With a reference entry, the type comes from Hl7FieldDataTypes for that version and falls
        // back to the reference value itself. The two values of the pair then differ only when the
        // table and the reference disagree.
        string? own = Hl7Reference.LookupComponentName(segment, fieldIndex, version);
        if (own != null)
        {
            string? type = Hl7FieldDataTypes.Get(segment, fieldIndex, version) ?? own;
            return (type, own);
        }
        // Without a reference entry, both values carry the parser-or-table answer, looked up
        // without a version; it may be null.
        string leg = GetDataTypeForField($"{segment}-{fieldIndex}");
        return (leg, leg);
    }

    /// <summary>
    /// The component name for (dataType, index, version), or null when that version has none;
    /// when the 2.9 data also names the component, the 2.9 name wins.
    /// </summary>
    internal static string? ResolveComponentLabel(string dataType, int index, string version)
    {
        // A null or empty type, or an index below 1, returns null before any cache access.
        if (string.IsNullOrEmpty(dataType) || index < 1) return null;
        string key = dataType.ToUpperInvariant();
        // The requested version must name the component first. A name that exists only in 2.9 is
        // never returned for an older version, so the component set always follows the requested
        // version.
        var map = TryGetComponentWithVersion(key, version);
        if (map == null || !map.TryGetValue(index, out string? raw) || string.IsNullOrWhiteSpace(raw)) return null;
        // For example, when 2.3 names CX component 4 and 2.9 gives it a different non-blank name,
        // the 2.9 text is returned. For version "2.9", both lookups hit the same cache entry and
        // give the same name.
        if (TryGetComponentWithVersion(key, "2.9") is { } current &&
            current.TryGetValue(index, out string? now) && !string.IsNullOrWhiteSpace(now)) return now;
        // Reached when 2.9 has no non-blank name at this index, or no map for the type; the
        // requested version's own text is kept.
        return raw;
    }

    /// <summary>
    /// The sub-component name for (dataType, componentIndex, subComponentIndex, version), or null when that
    /// version has none. When the component has the same data type in 2.9, the 2.9 name is preferred.
    /// </summary>
    internal static string? ResolveSubComponentLabel(string dataType, int componentIndex, int subComponentIndex, string version)
    {
        // An empty type or an out-of-range index returns null before any cache or reference
        // access.
        if (string.IsNullOrEmpty(dataType) || componentIndex <= 0 || subComponentIndex < 1)
            return null;

        // Upper-cased so the reference lookups below and the cache key use the same spelling of
        // the type.
        string dtKey = dataType.ToUpperInvariant();
        if (TryGetSubComponentOverride(dtKey, componentIndex, version) is { } map
            && map.TryGetValue(subComponentIndex, out string? raw) && !string.IsNullOrWhiteSpace(raw))
        {
            // The component's data type in this version and in 2.9.
            var matchComps = Hl7Reference.LookupComponents(dtKey, version);
            // The component's type key in the requested version; null when the reference has no
            // component at that index.
            string? byType = matchComps?.FirstOrDefault(c => c.Index == componentIndex)?.TypeKey;
            var defaultComps = Hl7Reference.LookupComponents(dtKey, "2.9");
            // The same component's type key in the 2.9 data, used only for comparison.
            string? byUsage = defaultComps?.FirstOrDefault(c => c.Index == componentIndex)?.TypeKey;

            // Same data type in both versions -> the 2.9 name is used; otherwise this version's name.
            if (byType != null && byType == byUsage && TryGetSubComponentOverride(dtKey, componentIndex, "2.9") is { } cur
                && cur.TryGetValue(subComponentIndex, out string? curName) && !string.IsNullOrWhiteSpace(curName))
                return curName;

            // Reached when the types differ between versions or 2.9 has no name. For example, if
            // the component has type A in both versions, 2.9's names for A are used; if it is type
            // B here and type A in 2.9, this version's B names stay.
            return raw;
        }
        // The requested version has no non-blank name for this sub-component.
        return null;
    }

    /// <summary>
    /// Returns all known components for a data type as an ordered list of (index, name) tuples,
    /// version-aware names first, then the legacy hardcoded map.
    /// </summary>
    public static List<(int Index, string Name)> GetComponentsForDataType(string dataType, string version = null)
    {
        List<(int, string)> result = new List<(int, string)>();
        // A null type becomes an empty string, and an empty list is returned.
        string dtUpper = dataType?.ToUpperInvariant() ?? "";

        if (string.IsNullOrEmpty(dtUpper))
        {
            return result;
        }

        // The version defaults to "2.9". A non-empty reference map replaces the built-in table
        // entirely; the two sources are never merged.
        var versioned = TryGetComponentWithVersion(dtUpper, version ?? "2.9");
        if (versioned != null && versioned.Count > 0)
        {
            // Sorted by component index so callers get the components in message order.
            foreach (var kvp in versioned.OrderBy(kvp => kvp.Key))
                result.Add((kvp.Key, kvp.Value));
            return result;
        }

        // Fall back to legacy
        if (LegacyComponentNames.TryGetValue(dtUpper, out var components))
        {
            // Reached only when the reference data has no names; the built-in names are added in
            // index order.
            foreach (var kvp in components.OrderBy(kvp => kvp.Key))
                result.Add((kvp.Key, kvp.Value));
        }

        // An unknown type, or a built-in entry with no components, gives an empty list.
        return result;
    }

    /// <summary>
    /// NHapi-backed field name lookup. Returns null for Z segments and when NHapi has no names
    /// for the segment in this version; the caller then falls back to the hardcoded map.
    /// </summary>
    private static Dictionary<int, string>? TryGetFieldWithVersion(string segment, string version)
    {
        // Z segments return null before NHapi is touched, so Z codes never create cache entries.
        if (segment.StartsWith("Z", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Fills the assembly map before the cache factory reads it. After the first complete load
        // this is only a flag check.
        InitializeNHapiAssemblies();
        (string Segment, string Version) key = (segment.ToUpperInvariant(), version);
        // The static lambda takes everything from its key, so no closure is created per call. A
        // null result is cached too. Concurrent first calls may each run the reflection, but only
        // one result is stored.
        return FieldNameCache.GetOrAdd(key, static key => GetFieldsFromNHapi(key.segment, key.version));
    }

    /// <summary>
    /// Reference-backed component name lookup (for data types like XPN, XAD, CWE).
    /// </summary>
    private static Dictionary<int, string>? TryGetComponentWithVersion(string dataType, string version)
    {
        // An empty type returns null without caching. The key upper-cases the type, so "xpn" and
        // "XPN" share one entry.
        if (string.IsNullOrEmpty(dataType)) return null;

        (string DT, string Version) key = (dataType.ToUpperInvariant(), version);
        // Reference reads, including those that produce null, happen at most once per stored key
        // apart from concurrent first calls.
        return ComponentNameCache.GetOrAdd(key, static key => ReadComponentsFromReference(key.dataType, key.version));
    }

    /// <summary>
    /// Extracts field names for a segment from its NHapi segment class via reflection.
    /// </summary>
    private static Dictionary<int, string>? GetFieldsFromNHapi(string segment, string version)
    {
        // Every failure path returns null. Any exception from reflection or construction is also
        // turned into null, and the caller's cache keeps that null for the key.
        try
        {
            // There is no assembly for the version, either because it was never listed or because
            // it failed to load.
            if (!NHapiAssemblies.TryGetValue(version, out var asm) || asm == null)
            {
                return null;
            }

            // Type names are built from the version with its dots removed; for example "2.5.1"
            // gives "251".
            string namespacePart = version.Replace(".", string.Empty);
            string segmentClassName = "NHapi.Model.V" + namespacePart + ".Segment." + segment;
            Type? segmentType = asm.GetType(segmentClassName);

            // The resolved type must implement ISegment; otherwise there are no names.
            if (segmentType == null || !typeof(NHapi.Base.Model.ISegment).IsAssignableFrom(segmentType))
            {
                return null;
            }

            // Segment constructors need a parent message + model factory
            string messageClassName = "NHapi.Model." + namespacePart + ".Datatype.";
            // A second spelling of the type name is tried when the first is not found.
            Type? messageType = asm.GetType(messageClassName) ?? asm.GetType("NHapi.Model." + namespacePart + ".DataType.");
            if (messageType == null)
            {
                return null;
            }

            // The created instance must implement IMessage; otherwise there are no names.
            NHapi.Base.Model.IMessage? parentMessage = Activator.CreateInstance(messageType) as NHapi.Base.Model.IMessage;
            if (parentMessage == null)
            {
                return null;
            }

            // The factory for the segment constructor is read from the message's Parent property.
            // A missing value, or one of another type, ends with null.
            if (messageType.GetProperty("Parent")?.GetValue(parentMessage) is not NHapi.Base.Parser.IModelClassFactory factory)
            {
                return null;
            }

            // The segment is built with (message, factory) arguments. A type without that
            // constructor throws, and the outer catch turns that into null.
            if (Activator.CreateInstance(segmentType, new object[] { parentMessage, factory }) is not NHapi.Base.Model.ISegment segmentInstance)
            {
                return null;
            }

            Dictionary<int, string> fields = new Dictionary<int, string>();
            // NumFields reports how many fields the instance defines, and indexes 1 through that
            // count are queried.
            int numFields = segmentInstance.NumFields();

            // Names are read through a public instance method that takes one int. Without it, the
            // map stays empty and null is returned.
            MethodInfo? getNameMethod = segmentType.GetMethod("GetFieldDescription", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int) }, null);
            if (getNameMethod != null)
            {
                for (int i = 1; i <= numFields; i++)
                {
                    try
                    {
                        // Only non-blank string results are kept. Other return types or blanks
                        // leave a gap, so callers fall back to the built-in name for that index.
                        if (getNameMethod.Invoke(segmentInstance, new object[] { i }) is string name && !string.IsNullOrWhiteSpace(name))
                        {
                            fields[i] = name;
                        }
                    }
                    catch
                    {
                        // Skip problematic fields
                    }
                }
            }

            // An empty map becomes null, so "nothing found" has a single form in the cache and in
            // callers' Count checks.
            return fields.Count > 0 ? fields : null;
        }
        catch
        {
            // Any failure outside the per-field loop also means "no names" for this segment and
            // version.
            return null;
        }
    }

    /// <summary>
    /// Component names for a data type from the HL7 reference data; unnamed components fall back to
    /// their legacy property name split into words.
    /// </summary>
    internal static Dictionary<int, string>? ReadComponentsFromReference(string dataType, string version)
    {
        try
        {
            // Reads the reference data for the type and version; null means the reference data
            // does not know the type.
            IReadOnlyList<RefComponent>? comps = Hl7Reference.LookupComponents(dataType, version);
            if (comps == null)
            {
                return null;
            }

            Dictionary<int, string> components = new Dictionary<int, string>();
            foreach (RefComponent comp in comps)
            {
                // A reference name wins. Otherwise the LegacyProperty is split into words, so
                // "AssigningAuthority" becomes "Assigning Authority". A component with neither is
                // left out, which leaves a gap at that index.
                if (!string.IsNullOrWhiteSpace(comp.Name))
                {
                    components[comp.Index] = comp.Name;
                }
                else if (!string.IsNullOrEmpty(comp.LegacyProperty))
                {
                    components[comp.Index] = SplitPascalCase(comp.LegacyProperty);
                }
            }

            // An empty map becomes null, matching the NHapi reader, so callers only have to test
            // for null.
            return components.Count > 0 ? components : null;
        }
        catch (Exception ex)
        {
            // A failure is logged and turned into null. Through TryGetComponentWithVersion that
            // null is cached, so the failing read is not repeated for the key.
            AppLogger.Warn($"Failed to load HL7 components for {dataType} - {version}: {AppLogger.Describe(ex)}");
            return null;
        }
    }

    /// <summary>
    /// Cached sub-component names for the data type that sits at (dataType, componentIndex, version).
    /// </summary>
    private static Dictionary<int, string>? TryGetSubComponentOverride(string dataType, int componentIndex, string version)
    {
        // An empty type or non-positive index returns null without creating a cache entry.
        if (string.IsNullOrEmpty(dataType) || componentIndex <= 0)
            return null;

        (string DT, int Index, string Version) key = (dataType.ToUpperInvariant(), componentIndex, version);
        // Each (type, index, version) result is cached, null included, so the reference is asked
        // once per key apart from concurrent first calls.
        return SubComponentNameCache.GetOrAdd(key, static key => ReadSubComponentsForComponent(key.dataType, key.fieldIndex, key.version));
    }

    /// <summary>
    /// Looks up the data type of the component at <paramref name="componentIndex"/> and returns that
    /// type's component names, or null when the reference data doesn't know it.
    /// </summary>
    internal static Dictionary<int, string>? ReadSubComponentsForComponent(string dataType, int componentIndex, string version)
    {
        try
        {
            // Finds the component by index in the outer type's reference list; null when the type
            // is unknown for this version.
            IReadOnlyList<RefComponent>? comps = Hl7Reference.LookupComponents(dataType, version);
            RefComponent? component = comps?.FirstOrDefault(c => c.Index == componentIndex);
            // With no component at that index, or one without a type key, there are no
            // sub-component names.
            if (component == null || string.IsNullOrEmpty(component.TypeKey))
            {
                return null;
            }

            // The sub-component names are the component names of the inner type, read for the same
            // version. For example, if component 4 of the outer type has type key HD, the result
            // is HD's component names. This read is stored only under the sub-component key, not
            // in ComponentNameCache.
            return ReadComponentsFromReference(component.TypeKey, version);
        }
        catch (Exception ex)
        {
            // A failure is logged and treated as no names; the caller caches that null.
            AppLogger.Warn($"Failed to load HL7 sub-components for {dataType}.{componentIndex} - {version}: {AppLogger.Describe(ex)}");
            return null;
        }
    }

    /// <summary>
    /// Splits a PascalCase name into words ("IdNumber" -> "Id Number").
    /// </summary>
    private static string SplitPascalCase(string name)
    {
        // Null or empty input comes back unchanged.
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }

        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // A space goes before an upper-case letter (never the first character) when the
            // previous character or the next one is lower-case. This keeps acronyms together:
            // "HL7Version" becomes "HL7 Version" and "XMLName" becomes "XML Name".
            if (i > 0 && char.IsUpper(c))
            {
                // A lower-case letter before an upper-case one marks a word boundary, as in
                // "IdNumber".
                bool afterLower = char.IsLower(name[i - 1]);
                // Checks the index before reading ahead, so a trailing capital only gets a space
                // when it follows a lower-case letter.
                bool beforeLower = i + 1 < name.Length && char.IsLower(name[i + 1]);
                if (afterLower | beforeLower)
                {
                    sb.Append(' ');
                }
            }
            // Every character is copied in order; the method only adds spaces and never removes or
            // changes characters.
            sb.Append(c);
        }
        return sb.ToString();
    }

    #endregion Version-aware name lookup
}
