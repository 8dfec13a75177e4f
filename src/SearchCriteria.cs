/*
 * Immutable message-search criteria; the field and component indexes are optional.
 */
namespace WelviRo;

public record SearchCriteria(string Segment, int? FieldIndex, int? ComponentIndex, bool MustExist, string Phrase, bool WildcardSearch);
