using NHapi.Base.Model;
using WelviRo.Models;

namespace WelviRo;

public partial class DocumentView
{
    internal sealed partial record CaretField(
        string SegmentName,
        int SegmentRepetition,
        int FieldIndex,
        int ComponentIndex,
        int RepetitionIndex,
        int SelectStart,
        int SelectLength);
}
