/*
 * Enumerates EDF diagnostic kinds, operation kinds, and physical versus digital sample
 * representation.
 */
namespace EDFStudio.Core.Edf;

public enum EdfDiagnosticKind
{
	Unknown,
	UnsupportedFormat,
	InvalidHeader,
	FileNotFound,
	FileAccess,
	SampleRead,
	AnnotationParse
}

public enum EdfOperationKind
{
	AnnotationScan
}

public enum SampleRepresentation
{
	Physical,
	Digital
}
