/*
 * Stand-in for the NHapi interfaces Hl7FieldNames names when it reflects on the NHapi model
 * assemblies (NHapi is not served here). Only the interfaces and the member that code calls are
 * declared. The model assemblies are never present, so Assembly.Load fails and Hl7FieldNames
 * answers from its own built-in tables.
 */
namespace NHapi.Base.Model
{
    /// <summary>A segment of a parsed message.</summary>
    public interface ISegment
    {
        /// <summary>How many fields the segment defines.</summary>
        int NumFields();
    }

    /// <summary>A parsed message.</summary>
    public interface IMessage
    {
    }
}

namespace NHapi.Base.Parser
{
    /// <summary>Creates the model classes of one HL7 version.</summary>
    public interface IModelClassFactory
    {
    }
}
