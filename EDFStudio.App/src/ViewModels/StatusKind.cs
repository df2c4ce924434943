/*
 * The four kinds a status can be: normal, loading, warning or error.
 */
namespace EDFStudio.App.ViewModels;

public enum StatusKind
{
    Normal,
    Loading,
    Warning,
    Error,
}
