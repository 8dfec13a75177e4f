/*
 * Holds a segment's code and its ordered field layout. Fields are read by 1-based position, and a
 * position out of range gives null.
 */
namespace ApiPayloads;

internal sealed class Segment2(string code, Field2[] fields)
{
    private readonly string segmentCode = code;
    private readonly Field2[] segmentFields = fields;

    internal string Code => segmentCode;
    internal Field2[] Fields => segmentFields;

    internal Field2 GetField(int position)
    {
        if (position < 1 || position > Fields.Length)
        {
            return null;
        }

        return Fields[position - 1];
    }
}
