/*
 * Plain settable data classes that form the tree a feed definition is stored as. A definition
 * holds provenance with its source files, plus one entry per message type holding that type's
 * segment and field profiles. The classes carry no logic; System.Text.Json serializes them through
 * their public properties, and Expectation is written as its enum name. Defaults give a new
 * definition a fresh Id, the current UTC time, the current schema version and empty, non-null
 * lists. Properties absent from a stored file keep those defaults when it is read.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviRo;

/// <summary>
/// A feed definition: the observed shape of one HL7 feed — message types, and within
/// each type which segments and fields occur, how often and in what order — captured
/// once and carried as a file. Versioned on disk (SchemaVersion).
/// </summary>
public sealed class FeedDefinition
{
    public const int CurrentSchemaVersion = 1;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    /// <summary>
    /// Each instance gets a new random GUID string; a deserialized definition replaces it with the
    /// stored Id when one is present.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Defaults to the UTC time at which the object is constructed.
    /// </summary>
    public DateTime CapturedUtc { get; set; } = DateTime.UtcNow;
    public string AppVersion { get; set; } = "";
    public FeedProvenance Provenance { get; set; } = new();
    public List<DefinitionMessageType> MessageTypes { get; set; } = [];
}

public sealed class FeedProvenance
{
    public List<DefinitionSourceFile> SourceFiles { get; set; } = [];
    public long TotalMessages { get; set; }
    public string? FirstTimestamp { get; set; }

    /// <summary>Observed end of the capture; together with FirstTimestamp it bounds the data.</summary>
    public string? LastTimestamp { get; set; }
    public long FileCount { get; set; }
    /// <summary>True when per-file message counts are unknown.</summary>
    public bool PerFileCountsUnavailable { get; set; }
    /// <summary>Rendered when PerFileCountsUnavailable is set; empty otherwise.</summary>
    public string PerFileCountsNote { get; set; } = "";
}

public sealed class DefinitionSourceFile
{
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTime? ModifiedUtc { get; set; }

    /// <summary>Null means the count for this file is unavailable; it must not be read as 0.</summary>
    public long? MessageCount { get; set; }
}

public sealed class DefinitionMessageType
{
    public string MessageType { get; set; } = "";
    public long MessageCount { get; set; }
    /// <summary>Grammar notation, e.g. "[MSH] {[PID] [NTE]} [OBR] {[NTE] [OBX {NTE}]}";
    /// empty when no structure could be derived.</summary>
    public string GrammarNotation { get; set; } = "";
    public List<DefinitionSegment> Segments { get; set; } = [];

    /// <summary>Field profile for the message type; may be empty.</summary>
    public List<DefinitionField> Fields { get; set; } = [];
}

public sealed class DefinitionSegment
{
    public string Name { get; set; } = "";
    public int MinOccurrences { get; set; }
    public int MaxOccurrences { get; set; }
    public long MessagesWithSegment { get; set; }
    public long TotalOccurrences { get; set; }
    public double PercentPresent { get; set; }
    public bool IsOptional { get; set; }
    public bool IsRepeating { get; set; }
    public int TypicalOrder { get; set; }
    public double AverageFirstLine { get; set; }

    /// <summary>
    /// Stored as the member name, so renaming a DefinitionExpectation member stops files written
    /// under the old name from reading back.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DefinitionExpectation Expectation { get; set; }
}
