/*
 * Immutable record pairing a library query with a summary string and a structured-terms flag.
 */
namespace MediaManager.Core;

public sealed record NaturalLanguageQueryResult(LibraryQuery Query, string Summary, bool HasStructuredTerms);
