/*
 * Holds a segment's code and its ordered field layout. Fields are read by 1-based position, and a
 * position out of range gives null.
 */
namespace ApiPayloads;

internal sealed class SchemaSegment(string code, SchemaField[] fields)
{
    private readonly string segmentCode = code;
    private readonly SchemaField[] segmentFields = fields;

    internal string Code => segmentCode;
    internal SchemaField[] Fields => segmentFields;

    internal SchemaField GetField(int position)
    {
        if (position < 1 || position > Fields.Length)
        {
            return null;
        }

        return Fields[position - 1];
    }
}
