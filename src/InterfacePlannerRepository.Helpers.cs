/*
 * The shared pieces the repository's statements read: the connection pragma, the select texts of
 * spec fields and analysis results with their column names, the JSON options, the null-to-DBNull
 * parameter value, the optionality label parser and the gzip packing of stored file bytes.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace WelviRo;

public sealed partial class InterfacePlannerRepository
{
    // Cascading deletes from plans need foreign keys on; WAL lets readers run beside a writer.
    private const string _sqlPragma = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL;";

    private const string _colId = "Id";
    private const string _colPlanId = "PlanId";
    private const string _colEventTypeId = "EventTypeId";
    private const string _colSegment = "Segment";
    private const string _colFieldIndex = "FieldIndex";
    private const string _colComponentIndex = "ComponentIndex";
    private const string _colSubComponentIndex = "SubComponentIndex";
    private const string _colFieldPath = "FieldPath";
    private const string _colFieldName = "FieldName";
    private const string _colDataType = "DataType";
    private const string _colMaxLength = "MaxLength";
    private const string _colOptionality = "Optionality";
    private const string _colIsRepeating = "IsRepeating";
    private const string _colAcceptableValues = "AcceptableValues";
    private const string _colValueTable = "ValueTable";
    private const string _colNotes = "Notes";
    private const string _colUserEdited = "UserEdited";
    private const string _colSortOrder = "SortOrder";
    private const string _colMessageTypes = "MessageTypes";

    // Both end in their WHERE clause, so the filtered loads can append " AND …".
    private const string _sqlSelectSpecFields = "SELECT * FROM plan_spec_fields WHERE PlanId = @PlanId";
    private const string _sqlSelectResults = "SELECT Id, PlanId, EventTypeId, AnalyzerName, FieldPath, Segment, DataType, Optionality, IsRepeating, ValueCount, SortOrder, AnalyzerVersion, DetailsJson FROM plan_analysis_results WHERE PlanId = @PlanId";

    private static readonly JsonSerializerOptions jsonOptions = new();

    /// <summary>A parameter value: null becomes DBNull.</summary>
    private static object ToDbValue(object? value) => value ?? DBNull.Value;

    /// <summary>Reads a stored optionality label back; anything unknown is Optional.</summary>
    private static FieldOptionality ParseFieldOptionality(string? label) =>
        Enum.TryParse<FieldOptionality>(label, true, out var o) ? o : FieldOptionality.Optional;

    /// <summary>An analysis result's optionality is already its label text.</summary>
    private static string GetOptionalityLabel(string? label) => label ?? nameof(FieldOptionality.Optional);

    public static byte[] CompressBytes(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            gzip.Write(data, 0, data.Length);
        return output.ToArray();
    }

    public static byte[] DecompressBytes(byte[] data)
    {
        using var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }
}
